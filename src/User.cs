/*
 * Tracks the head pose each frame and uses it for two things: moving a pivot that carries the
 * reticle, and measuring how far the icon lies from the pivot's forward direction to decide
 * whether the user is gazing at it. Construct finds the scene objects by name or type and records
 * the web pane's starting pose. Segment relies on the pivot, reticle and icon that Construct sets,
 * so Construct has to run first. Segment issues gaze-on and gaze-off impulses only when the gaze
 * state changes, using `gazing` to remember the last gazed object. Init defines reactions that
 * move or turn the "OrientToUser" interface relative to the head, keeping the web pane in place
 * where needed.
 */
using System;

namespace V
{
    public class User : SceneObject
    {
        private Transform trackedHead;
        /// <summary>
        /// The "Head" transform found in Construct. Segment writes the current head pose into it,
        /// and RePositionView and ReRotateView read it back.
        /// </summary>
        private Transform localHead;

        /// <summary>
        /// The object a gaze-on impulse was last issued for, or null. Segment compares against it
        /// so that gaze-on and gaze-off fire once per change instead of on every frame.
        /// </summary>
        private SceneObject gazing = null;
        private GameObject reticle;
        /// <summary>
        /// The "OrientToUser" transform that RePositionView and ReRotateView move and turn to
        /// follow the head.
        /// </summary>
        private Transform vinterface;
        private Icon icon;

        private Impulse gazeOnImpulse = new Impulse(ImpulseType.GazeOn);
        private Impulse gazeOffImpulse = new Impulse(ImpulseType.GazeOff);
        private Impulse focusOnImpulse = new Impulse(ImpulseType.FocusOn);
        private Impulse submitImpulse = new Impulse(ImpulseType.Submit);

        /// <summary>
        /// Base offset added to the head position. For example, a head local position of (0.2, 0.1,
        /// 0.3) puts the interface at (0.2, 1.1, -10.3) in RePositionView, with z mirrored.
        /// </summary>
        private Vector3 startingPosition = new Vector3(0, 1f, -10);

        public User(GameObject g) : base(g) { }

        protected override void Init()
        {
            // Recenter both moves and turns the interface. The two steps read separate parts of
            // the head pose, so their order does not change the result.
            Reaction Recenter = new Reaction
            {
                ImpulseType = User.Recenter,
                Action = delegate (Impulse impulse, ImpulseDetails details)
                {
                    RePositionView();
                    ReRotateView();
                }
            };

            // The condition admits the action only while both the icon and the info bar are
            // hidden.
            Reaction InfoBarActivate = new Reaction
            {
                ImpulseType = InfoBar.ShowInfoBar,
                Condition = delegate(ImpulseDetails details)
                {
                    return this.icon.GetState(StateType.VISIBLE).IsOff() && this.infoBar.GetState(StateType.VISIBLE).IsOff();
                },
                Action = delegate (Impulse impulse, ImpulseDetails details)
                {
                    // Nothing moves while the main menu is visible.
                    if(this.MainMenu.GetState(StateType.VISIBLE).IsOff())
                    {
                        if (this.WebPane.GetState(StateType.VISIBLE).IsOff())
                        {
                            // While the web pane is hidden, its pose and scale are reset to the
                            // values recorded in Construct before the view is repositioned, so it
                            // reappears in its starting layout.
                            this.WebPane.transform.localPosition = webPaneOriginalPosition;
                            this.WebPane.transform.localRotation = webPaneOriginalRotation;
                            WebPaneScale.localScale = webPaneOriginalScale;
                            RePositionView();
                        }
                        else
                        {
                            // While the web pane is visible, WebPaneRoot is moved under
                            // WebPaneHolder with worldPositionStays true, so RePositionView cannot
                            // drag it along. It is then put back under its old parent, again
                            // keeping the world pose it had.
                            Transform parent = WebPaneRoot.parent;
                            WebPaneRoot.transform.SetParent(WebPaneHolder, true);
                            RePositionView();
                            WebPaneRoot.transform.SetParent(parent, true);
                        }
                    }
                }
            };

            Reaction RePosition = new Reaction
            {
                ImpulseType = User.Reposition,
                Action = delegate (Impulse impulse, ImpulseDetails details)
                {
                    RePositionView();
                }
            };

            // Clearing `gazing` makes the next Segment issue a fresh gaze-on if the icon is still
            // inside the gaze cone.
            Reaction NullGazeOn = new Reaction
            {
                ImpulseType = InfoBar.ShowInfoBar,
                Action = delegate (Impulse impulse, ImpulseDetails details)
                {
                    this.gazing = null;
                }
            };
        }

        /// <summary>
        /// Adds the head's local position to startingPosition with z negated. For example, a head
        /// at (0, 0, 0.5) puts the interface at (0, 1, -10.5).
        /// </summary>
        protected void RePositionView()
        {
            vinterface.localPosition = this.startingPosition + new Vector3(this.localHead.transform.localPosition.x, this.localHead.transform.localPosition.y, -1 * this.localHead.transform.localPosition.z);
        }

        /// <summary>
        /// Keeps only yaw, so the interface turns to face the head while pitch and roll are
        /// dropped.
        /// </summary>
        protected void ReRotateView()
        {
            // A head at yaw 30°, pitch 10° and roll 5° gives local angles (0, 30, 0).
            vinterface.localEulerAngles = new Vector3(0, this.localHead.transform.localEulerAngles.y, 0);
        }

        private Transform pivotTransform;

        /// <summary>
        /// Runs every frame. It updates the head and pivot, then the reticle, then the gaze state,
        /// and only then calls the base Segment.
        /// </summary>
        protected override void Segment()
        {
            // Without a VRender singleton the pivot keeps its last pose, but the angle and gaze
            // checks below still run against it.
            if (VRender.singleton != null)
            {
                localHead.localPosition = VRender.singleton.headPosition;
                localHead.localRotation = Quaternion.Inverse(VRender.singleton.headRotation);

                // The z axis is mirrored the same way as in RePositionView. A head at (0, 0, 0.2)
                // puts the pivot at (0, 1, -10.2) in world space.
                Vector3 vecPosition = VRender.singleton.headPosition;
                vecPosition.z *= -1;
                pivotTransform.position = vecPosition + startingPosition;

                // Negating z and w turns (x, y, z, w) into (x, y, -z, -w). Since q and -q are the
                // same rotation, this equals (-x, -y, z, w), which is the rotation mirrored
                // through the z plane to match the flipped position.
                Quaternion rotation = VRender.singleton.headRotation;
                rotation.z *= -1;
                rotation.w *= -1;                
                pivotTransform.rotation = rotation;
            }

            float angle = IconAngle();

            // The reticle shows only while the icon is initialized and visible and the angle lies
            // strictly between 5° and 12.5°. At 8° it shows; at 3° it hides because gazing takes
            // over; at 15° it hides.
            reticle.SetActive(this.icon.initialized && this.icon.GetState(StateType.VISIBLE).IsOn() && angle < this.minimumReticleAngle && angle > this.minimumGazeAngle);

            // The gaze cone is strictly under minimumGazeAngle; exactly 5° counts as outside.
            if (angle < this.minimumGazeAngle)
            {
                if (this.gazing != this.icon)
                {
                    this.gazeOnImpulse.Issue(new ImpulseDetails { Gaze = this.icon });
                    this.gazing = this.icon;
                }
            }
            else
            {
                // A gaze-off is issued only if the icon is the object currently gazed, so other
                // gaze targets are left alone.
                if (this.gazing == this.icon)
                {
                    this.gazeOffImpulse.Issue(new ImpulseDetails { Gaze = this.icon });
                    this.gazing = null;
                }
            }

            base.Segment();
        }

        /// <summary>
        /// Public ImpulseTypes that other classes issue. UserGamepad issues Recenter for example.
        /// Each `new ImpulseType()` is a separate instance.
        /// </summary>
        public static ImpulseType Recenter = new ImpulseType();
        public static ImpulseType Reposition = new ImpulseType();

        /// <summary>
        /// Every SceneObject found at construction. It starts as an empty array rather than null.
        /// </summary>
        private SceneObject[] sceneObjects = new SceneObject[] { };

        /// <summary>
        /// GameObject.Find returns null for a missing name, and then the `.transform` access here
        /// throws, so every named object has to be in the scene.
        /// </summary>
        protected override void Construct()
        {
            this.sceneObjects = FindObjectsOfType<SceneObject>();

            this.vinterface = GameObject.Find("OrientToUser").transform;
            this.infoBar = FindObjectOfType<InfoBar>();
            this.icon = FindObjectOfType<Icon>();
            this.MainMenu = FindObjectOfType<MainMenu>();
            this.WebPane = FindObjectOfType<WebPane>();
            this.Library = FindObjectOfType<Library>();
            this.Keyboard = FindObjectOfType<Keyboard>();
            // The pose is captured before anything moves the pane. InfoBarActivate restores it.
            webPaneOriginalPosition = this.WebPane.transform.localPosition;
            webPaneOriginalRotation = this.WebPane.transform.localRotation;
            WebPaneRoot = GameObject.Find("WebSpherePosition").transform;
            WebPaneScale = GameObject.Find("WebCustomScale").transform;
            webPaneOriginalScale = WebPaneScale.localScale;
            WebPaneHolder = GameObject.Find("OrientStatic").transform;
            this.localHead = GameObject.Find("Head").transform;
            reticle = GameObject.Find("Reticle");
            // A new empty object serves as the pivot. The reticle is parented to it half a unit
            // ahead on local z, so it follows the head pose that Segment writes.
            GameObject pivot = new GameObject();
            this.pivotTransform = pivot.transform;
            this.reticle.transform.parent = this.pivotTransform;
            this.reticle.transform.localPosition = new Vector3(0, 0, .5f);
            reticle.GetComponentInChildren<MeshRenderer>().material.mainTexture = Texture2D.textures["Reticle_32"];
            reticle.GetComponentInChildren<MeshRenderer>().material.color = new Color(1f, 1f, 1f, 1f);
        }

        /// <summary>
        /// Converts a point from this object's local space to world space.
        /// </summary>
        public Vector3 TransformPoint(Vector3 inPosition)
        {
            return this.transform.TransformPoint(inPosition);
        }

        /// <summary>
        /// The forward point minus the pivot position gives the pivot's forward direction, and
        /// Vector3.Angle returns 0–180°. An icon straight ahead gives 0; one directly to the side
        /// gives 90.
        /// </summary>
        protected float IconAngle()
        {
            Vector3 forwardOfPivot = this.pivotTransform.TransformPoint(Vector3.forward);

            return Vector3.Angle(this.icon.transform.position - this.pivotTransform.transform.position, forwardOfPivot - this.pivotTransform.transform.position);
        }

        /// <summary>
        /// Same measurement as IconAngle, for any scene object.
        /// </summary>
        protected float Angle(SceneObject sceneObject)
        {
            Vector3 forwardOfPivot = this.pivotTransform.TransformPoint(Vector3.forward);

            return Vector3.Angle(sceneObject.transform.position - this.pivotTransform.transform.position, forwardOfPivot - this.pivotTransform.transform.position);
        }

        private WebPane WebPane;
        private InfoBar infoBar;
        private Library Library;
        private Keyboard Keyboard;
        private MainMenu MainMenu;

        public Transform WebPaneRoot;
        public Transform WebPaneScale;
        public Transform WebPaneHolder;
        private Vector3 webPaneOriginalPosition;
        private Quaternion webPaneOriginalRotation;
        private Vector3 webPaneOriginalScale;

        /// <summary>
        /// Both thresholds are in degrees and are compared against IconAngle.
        /// </summary>
        private float minimumGazeAngle = 5f;
        private float minimumReticleAngle = 12.5f;
        public bool HandsActive = false;
    }
}
