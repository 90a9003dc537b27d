/*
 * Polls the gamepad axes every Update and turns them into impulses. SetControllerFlags compares
 * each axis to a threshold and keeps a held flag per control; it raises a Set flag on the frame a
 * press starts and an Unset flag on the frame it ends. Update then issues impulses from those edge
 * flags, and UnsetControllerFlags clears them at the end, so each edge is seen for exactly one
 * frame. That order — set flags, issue, clear — is what keeps impulses from repeating. Stick
 * deflections are also forwarded on every frame they exceed a small dead zone.
 */
using System;

namespace V
{
    public class UserGamepad : MonoBehaviour
    {
        private Impulse leftImpulse = new Impulse(ImpulseType.DirectionalLeft);
        private Impulse rightImpulse = new Impulse(ImpulseType.DirectionalRight);
        private Impulse upImpulse = new Impulse(ImpulseType.DirectionalUp);
        private Impulse downImpulse = new Impulse(ImpulseType.DirectionalDown);
        private Impulse submitImpulse = new Impulse(ImpulseType.Submit);
        private Impulse cancelImpulse = new Impulse(ImpulseType.Cancel);
        private Impulse primaryStick = new Impulse(ImpulseType.PrimaryStick);
        private Impulse secondaryStick = new Impulse(ImpulseType.SecondaryStick);
        private Impulse dragStartImpulse = new Impulse(ImpulseType.DragStart);
        private Impulse dragStopImpulse = new Impulse(ImpulseType.DragStop);
        /// <summary>
        /// This impulse uses User.Recenter, so the Alt1 button issues the same type as User's
        /// Recenter reaction.
        /// </summary>
        private Impulse recenterImpulse = new Impulse(User.Recenter);
        private Impulse characterImpulse = new Impulse(InputBar.CharacterInput);

        /// <summary>
        /// BackButton is static, so it is initialized before any instance field and is already set
        /// when this impulse is built.
        /// </summary>
        private Impulse backButtonImpulse = new Impulse(BackButton);
        public static ImpulseType BackButton = new ImpulseType();
        private Impulse pinImpulse = new Impulse(ImpulseType.Freeze);

        // player one controller
        protected float analogDirectionalThreshold = 0.4f;
        /// <summary>
        /// Dead zone for continuous stick impulses. It is far below the 0.4 directional threshold,
        /// so a stick at 0.2 sends stick impulses but no directional step.
        /// </summary>
        protected float analogJoystickThreshold = 0.05f;

        // Analog Directional
        protected bool leftAnalog, rightAnalog, upAnalog, downAnalog;
        /// <summary>
        /// True only on the frame a direction crosses into pressed.
        /// </summary>
        private bool leftAnalogSet, rightAnalogSet, upAnalogSet, downAnalogSet;
        /// <summary>
        /// True only on the frame a held direction is released.
        /// </summary>
        private bool leftAnalogUnset, rightAnalogUnset, upAnalogUnset, downAnalogUnset;

        // Digital Directional
        protected bool leftDigital, rightDigital, upDigital, downDigital;
        /// <summary>
        /// D-pad counterparts of the analog edge flags. They are set by exact axis values of ±1 and
        /// 0.
        /// </summary>
        private bool leftDigitalSet, rightDigitalSet, upDigitalSet, downDigitalSet;
        private bool leftDigitalUnset, rightDigitalUnset, upDigitalUnset, downDigitalUnset;

        // other buttons
        protected bool submit, cancel, alt1, xButton, leftTrigger, rightTrigger, leftShoulder, rightShoulder;
        /// <summary>
        /// Press edges for the remaining buttons.
        /// </summary>
        private bool submitSet, cancelSet, alt1Set, xButtonSet, leftTriggerSet, rightTriggerSet, leftShoulderSet, rightShoulderSet;
        /// <summary>
        /// Release edges for the remaining buttons.
        /// </summary>
        private bool submitUnset, cancelUnset, alt1Unset, xButtonUnset, leftTriggerUnset, rightTriggerUnset, leftShoulderUnset, rightShoulderUnset;

        /// <summary>
        /// Release checks run before press checks, so a control released and pressed again between
        /// two polls shows only the press. Up and down are tested separately, so a vertical axis
        /// going from 0.8 to -0.8 in one poll sets down while up stays held until the axis returns
        /// to within 0.4.
        /// </summary>
        protected void SetControllerFlags()
        {
            // The release test is inclusive: an axis at exactly 0.4 counts as released.
            if (Math.Abs(Input.GetAxis("Vertical")) <= analogDirectionalThreshold)
            {
                if (this.upAnalog)
                {
                    this.upAnalogUnset = true;
                    this.upAnalog = false;
                }

                if (this.downAnalog)
                {
                    this.downAnalogUnset = true;
                    this.downAnalog = false;
                }
            }

            if (Math.Abs(Input.GetAxis("Horizontal")) <= analogDirectionalThreshold)
            {
                if (this.leftAnalog)
                {
                    this.leftAnalogUnset = true;
                    this.leftAnalog = false;
                }

                if (this.rightAnalog)
                {
                    this.rightAnalogUnset = true;
                    this.rightAnalog = false;
                }
            }

            // The `!upAnalog` guard makes upAnalogSet fire once per press rather than every frame
            // the stick stays pushed.
            if (Input.GetAxis("Vertical") > analogDirectionalThreshold && !this.upAnalog)
            {
                this.upAnalogSet = true;
                this.upAnalog = true;
            }

            if (Input.GetAxis("Vertical") < -analogDirectionalThreshold && !this.downAnalog)
            {
                this.downAnalogSet = true;
                this.downAnalog = true;
            }

            if (Input.GetAxis("Horizontal") > analogDirectionalThreshold && !this.rightAnalog)
            {
                this.rightAnalogSet = true;
                this.rightAnalog = true;
            }

            if (Input.GetAxis("Horizontal") < -analogDirectionalThreshold && !this.leftAnalog)
            {
                this.leftAnalogSet = true;
                this.leftAnalog = true;
            }

            // D-pad axes are compared with exact values. A reading such as 0.5 neither presses nor
            // releases, and the held flags keep their last state.
            if (Input.GetAxis("DpadY") == 0)
            {
                if (this.upDigital)
                {
                    this.upDigitalUnset = true;
                    this.upDigital = false;
                }

                if (this.downDigital)
                {
                    this.downDigitalUnset = true;
                    this.downDigital = false;
                }
            }

            if (Input.GetAxis("DpadX") == 0)
            {
                if (this.leftDigital)
                {
                    this.leftDigitalUnset = true;
                    this.leftDigital = false;
                }

                if (this.rightDigital)
                {
                    this.rightDigitalUnset = true;
                    this.rightDigital = false;
                }
            }

            // Only exactly 1 or -1 counts as a d-pad press.
            if (Input.GetAxis("DpadY") == 1 && !this.upDigital)
            {
                this.upDigitalSet = true;
                this.upDigital = true;
            }

            if (Input.GetAxis("DpadY") == -1 && !this.downDigital)
            {
                this.downDigitalSet = true;
                this.downDigital = true;
            }

            if (Input.GetAxis("DpadX") == 1 && !this.rightDigital)
            {
                this.rightDigitalSet = true;
                this.rightDigital = true;
            }

            if (Input.GetAxis("DpadX") == -1 && !this.leftDigital)
            {
                this.leftDigitalSet = true;
                this.leftDigital = true;
            }

            // Buttons press only on positive values above 0.4 and release on an absolute value of
            // at most 0.4. A reading of -0.7 therefore does neither.
            if (Math.Abs(Input.GetAxis("Submit")) <= analogDirectionalThreshold && this.submit)
            {
                this.submitUnset = true;
                this.submit = false;
            }

            if (Input.GetAxis("Submit") > analogDirectionalThreshold && !this.submit)
            {
                this.submitSet = true;
                this.submit = true;
            }

            if (Math.Abs(Input.GetAxis("Cancel")) <= analogDirectionalThreshold && this.cancel)
            {
                this.cancelUnset = true;
                this.cancel = false;
            }

            if (Input.GetAxis("Cancel") > analogDirectionalThreshold && !this.cancel)
            {
                this.cancelSet = true;
                this.cancel = true;
            }

            if (Math.Abs(Input.GetAxis("Alt1")) <= analogDirectionalThreshold && this.alt1)
            {
                this.alt1Unset = true;
                this.alt1 = false;
            }
            
            if (Input.GetAxis("Alt1") > analogDirectionalThreshold && !this.alt1)
            {
                this.alt1Set = true;
                this.alt1 = true;
            }

            if (Math.Abs(Input.GetAxis("XButton")) <= analogDirectionalThreshold && this.xButton)
            {
                this.xButtonUnset = true;
                this.xButton = false;
            }

            if (Input.GetAxis("XButton") > analogDirectionalThreshold && !this.xButton)
            {
                this.xButtonSet = true;
                this.xButton = true;
            }

            // Triggers use the same 0.4 threshold as the buttons, so a trigger must be pulled past
            // it before a drag starts.
            if (Math.Abs(Input.GetAxis("RightTrigger")) <= analogDirectionalThreshold && this.rightTrigger)
            {
                this.rightTriggerUnset = true;
                this.rightTrigger = false;
            }

            if (Input.GetAxis("RightTrigger") > analogDirectionalThreshold && !this.rightTrigger)
            {
                this.rightTriggerSet = true;
                this.rightTrigger = true;
            }

            if (Math.Abs(Input.GetAxis("LeftTrigger")) <= analogDirectionalThreshold && this.leftTrigger)
            {
                this.leftTriggerUnset = true;
                this.leftTrigger = false;
            }

            if (Input.GetAxis("LeftTrigger") > analogDirectionalThreshold && !this.leftTrigger)
            {
                this.leftTriggerSet = true;
                this.leftTrigger = true;
            }

            if (Math.Abs(Input.GetAxis("RightShoulder")) <= analogDirectionalThreshold && this.rightShoulder)
            {
                this.rightShoulderUnset = true;
                this.rightShoulder = false;
            }

            if (Input.GetAxis("RightShoulder") > analogDirectionalThreshold && !this.rightShoulder)
            {
                this.rightShoulderSet = true;
                this.rightShoulder = true;
            }

            if (Math.Abs(Input.GetAxis("LeftShoulder")) <= analogDirectionalThreshold && this.leftShoulder)
            {
                this.leftShoulderUnset = true;
                this.leftShoulder = false;
            }

            if (Input.GetAxis("LeftShoulder") > analogDirectionalThreshold && !this.leftShoulder)
            {
                this.leftShoulderSet = true;
                this.leftShoulder = true;
            }
        }

        /// <summary>
        /// Clears only the one-frame edge flags. The held flags (upAnalog, submit and so on)
        /// persist so the next poll can detect releases.
        /// </summary>
        protected void UnsetControllerFlags()
        {
            this.upAnalogSet = this.downAnalogSet = this.leftAnalogSet = this.rightAnalogSet = false;
            this.upAnalogUnset = this.downAnalogUnset = this.leftAnalogUnset = this.rightAnalogUnset = false;

            this.upDigitalSet = this.downDigitalSet = this.leftDigitalSet = this.rightDigitalSet = false;
            this.upDigitalUnset = this.downDigitalUnset = this.leftDigitalUnset = this.rightDigitalUnset = false;

            this.submitSet = this.submitUnset = false;
            this.cancelSet = this.cancelUnset = false;
            this.alt1Set = this.alt1Unset = false;
            this.xButtonSet = this.xButtonUnset = false;
            this.leftTriggerSet = this.leftTriggerUnset = false;
            this.rightTriggerSet = this.rightTriggerUnset = false;
            this.leftShoulderSet = this.leftShoulderUnset = false;
            this.rightShoulderSet = this.rightShoulderUnset = false;
        }

        /// <summary>
        /// Found in Start. Update dereferences it whenever Submit is pressed, so a Keyboard must
        /// exist in the scene.
        /// </summary>
        private Keyboard _keyboard;

        public UserGamepad(GameObject g) : base(g) { }

        public override void Start()
        {
            this._keyboard = FindObjectOfType<Keyboard>();            
        }

        public override void Update()
        {
            // Flags must be refreshed before any impulse below reads them.
            this.SetControllerFlags();

            // Analog and digital presses on the same frame issue a single impulse because of the
            // OR.
            if (this.upAnalogSet || this.upDigitalSet)
                this.upImpulse.Issue();
            if (this.downAnalogSet || this.downDigitalSet)
                this.downImpulse.Issue();
            if (this.leftAnalogSet || this.leftDigitalSet)
                this.leftImpulse.Issue();
            if (this.rightAnalogSet || this.rightDigitalSet)
                this.rightImpulse.Issue();

            // Submit fires on press. If the keyboard is active with nothing focused, it also gets
            // its default key as a starting focus.
            if (this.submitSet)
            {
                this.submitImpulse.Issue();
                if (this._keyboard.GetState(SceneObject.StateType.ACTIVE).IsOn() && this._keyboard.CurrentFocus == null)
                {
                    this._keyboard.CurrentFocus = this._keyboard.DefaultKey;
                }
            }
            // Cancel fires on release, unlike Submit, which fires on press.
            if (this.cancelUnset)
                this.cancelImpulse.Issue();

            // Unlike the directional edges, stick impulses repeat every frame while deflected,
            // carrying the raw axes and Time.deltaTime.
            if (Math.Abs(Input.GetAxis("Horizontal")) > this.analogJoystickThreshold || Math.Abs(Input.GetAxis("Vertical")) > this.analogJoystickThreshold)
            {
                this.primaryStick.Issue(new ImpulseDetails
                {
                    Horizontal = Input.GetAxis("Horizontal"),
                    Vertical = Input.GetAxis("Vertical"),
                    DeltaTime = Time.deltaTime,
                });
            }

            if (Math.Abs(Input.GetAxis("AltHorizontal")) > this.analogJoystickThreshold || Math.Abs(Input.GetAxis("AltVertical")) > this.analogJoystickThreshold)
            {
                this.secondaryStick.Issue(new ImpulseDetails
                {
                    Horizontal = Input.GetAxis("AltHorizontal"),
                    Vertical = Input.GetAxis("AltVertical"),
                    DeltaTime = Time.deltaTime,
                });
            }

            // Pressing Alt1 issues a recenter.
            if (this.alt1Set)
                this.recenterImpulse.Issue();

            // Both triggers share the drag impulses, so pressing both issues two DragStart
            // impulses and releasing both issues two DragStop impulses.
            if (this.leftTriggerSet)
                this.dragStartImpulse.Issue();
            if (this.leftTriggerUnset)
                this.dragStopImpulse.Issue();

            if (this.rightTriggerSet)
                this.dragStartImpulse.Issue();
            if (this.rightTriggerUnset)
                this.dragStopImpulse.Issue();

            // The X button sends the "DELETE" character and then the back-button impulse, in that
            // order.
            if (this.xButtonSet)
            {
                this.characterImpulse.Issue(new ImpulseDetails { Input = "DELETE" });
                this.backButtonImpulse.Issue();
            }

            // Either shoulder issues the Freeze impulse. Pressing both on the same frame issues it
            // only once.
            if (this.rightShoulderSet || this.leftShoulderSet)
            {
                this.pinImpulse.Issue();
            }

            // Edges are cleared last so they are never seen on a second frame.
            this.UnsetControllerFlags();
        }
    }
}
