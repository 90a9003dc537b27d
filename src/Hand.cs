using System;
using System.Collections.Generic;

namespace V
{
	/// The script assigned to the hand GameObjects in the Scene.
	///
	public class Hand : SceneObject
	{
		/// Target for this hand.
		///
		public Transform Target;
		/// Unity Transform tracking position of the hand.
		/// At the moment this merely holds the correct position and rotation of the Transform,
		/// which can then be used as a parent Transform for other Transforms.
		/// 
		public Transform TrackedHand;
		public Transform WebPaneRoot;
		public Transform WebPaneScale;
		public Transform WebPaneHolder;
		public Transform UnheldWebPaneParent;
		/// A reference to the User.
		///
		public User User;
		public Hand Other;
		public bool scaling;
		float initialScaleDistance;

		protected MainMenu _mainMenu;
		protected InfoBar _infoBar;
		public static ImpulseType ShowHands = new ImpulseType ();
		public static ImpulseType HideHands = new ImpulseType ();
		Impulse focusOnImpulse = new Impulse (ImpulseType.FocusOn);
		Impulse focusOffImpulse = new Impulse (ImpulseType.FocusOff);
		Impulse submitImpulse = new Impulse (ImpulseType.Submit);
		Impulse activeOnImpulse = new Impulse (ImpulseType.ActiveOn);
		Impulse activeOffImpulse = new Impulse (ImpulseType.ActiveOff);
		Impulse showImpulse = new Impulse (ImpulseType.Show);
		Impulse hideImpulse = new Impulse (ImpulseType.Hide);
		Impulse proximityOnImpulse = new Impulse (WebPane.ProximityOn);
		Impulse proximityOffImpulse = new Impulse (WebPane.ProximityOff);
		Impulse showHandsImpulse = new Impulse(ShowHands);
		Impulse hideHandsImpulse = new Impulse(HideHands);
		/// A Side. Either Left or Right.
		///
		public string Side;
		/// The set of web buttons in the scene that this hand may focus on.
		/// 
		protected WebButton[] _webButtons;
		/// The set of app buttons in the scene that this hand may focus on.
		/// 
		protected Button[] _buttons;
		/// The set of apps in the scene that this hand may focus on.
		/// 
		protected App[] _apps;
		/// The set of web panes in the scene that this hand may focus on.
		/// 
		protected WebPane[] _webPanes;
		/// The web pane (InputBar) in the scene that this hand may focus on.
		/// 
		protected InputBar _inputBar;
		/// The keyboard in the scene that this hand may interact with.
		/// 
		protected Keyboard _keyboard;
		/// The set of keys in the scene that this hand may focus on.
		/// 
		protected Key[] _keys;
		/// A collection of buttons and apps for one if-statement.
		/// 
		List<SceneObject> buttonsAndApps;
		/// The button this hand is currently focusing on.
		/// 
		protected Button _focusingButton;
		/// The web button this hand is currently focusing on.
		/// 
		protected WebButton _focusingWebButton;
		/// The app this hand is currently focusing on.
		/// 
		protected App _focusingApp;
		/// The web pane this hand is currently focusing on.
		/// 
		protected WebPane _focusingWebPane;
		/// The key this hand is currently focusing on.
		/// 
		protected Key _focusingKey;
		/// The web pane (input bar) this has is currently focusing on.
		/// 
		protected InputBar _focusingInputBar;
		/// The web pane this hand is currently holding.
		/// 
		protected WebPane _holdingWebPane;
		public WebPane FocusingWebPane
		{
			get
			{
				return _focusingWebPane;
			}
		}
		public WebPane HoldingWebPane
		{
			get
			{
				return _holdingWebPane;
			}
		}
		float initialScale = 1f;
		public bool HandTouchingUI = false;
		/// To avoid overusing CPU, activation only happens if the Hand has accumulated some distance.
		/// i.e. some motion, before being drawn.
		///
		protected float distanceAccum = 0.0F;
		protected Vector3 lastPosition = Vector3.zero;
		/// <summary>
		/// This is the total hand travel, in world units, that must pass before the hands activate.
		/// </summary>
		protected float minimumMoveDistance = 0.2F;
		/// <summary>
		/// This is the reach within which buttons, apps, web buttons and keys can take focus.
		/// </summary>
		protected float minFocusButtonDistance = 0.05F;
		/// The mininum distance required for the user to focus on a web pane.
		/// 
		protected float minFocusWebPaneDistance = 0.33F;
		/// The maximum distance required for the user to reach the keyboard.
		/// At which, they will be able to see and interact with the keyboard.
		/// 
		protected float minFocusKeyboardDistance = 0.33F;
		/// The transform denoting the tip of the hand.
		/// 
		public Transform Tip;
		/// This transform will be the tip of the hand
		/// transformed to be local to the web pane being focused on
		/// This should return an x and y value in the range -0.5 to 0.5
		/// 
		public Transform TipLocalToWebPane;
		/// <summary>
		/// This is the trigger axis value above which a press counts, and at or below which a
		/// release counts.
		/// </summary>
		protected float analogDirectionalThreshold = 0.4f;
		protected bool leftIndexTrigger;
		bool leftIndexTriggerSet;
		bool leftIndexTriggerUnset;
		protected bool rightIndexTrigger;
		bool rightIndexTriggerSet;
		bool rightIndexTriggerUnset;
		protected bool leftGripTrigger;
		bool leftGripTriggerSet;
		bool leftGripTriggerUnset;
		protected bool rightGripTrigger;
		bool rightGripTriggerSet;
		bool rightGripTriggerUnset;
		/// Constructor, called when created by CreateComponent<T>(g).
		///
		/// @return     New Hand.
		/// @param      GameObject   The GameObject upon which to create this SceneObject.
		///
		public Hand(GameObject g) : base(g) { }
		/// Called by the Constructor, implements the creation of custom properties.
		///
		protected override void Construct() 
		{
			User = GameObject.FindObjectOfType<User>();
			UnheldWebPaneParent = GameObject.Find("VSystem").transform;
			WebPaneRoot = GameObject.Find("WebSpherePosition").transform;
			WebPaneScale = GameObject.Find("WebCustomScale").transform;
			Tip = gameObject.GetComponentInChildren<MeshRenderer>().transform;
			Hand[] allHands = GameObject.FindObjectsOfType<Hand>();
			// This assumes exactly two Hands exist in the scene. With one hand, indexing
			// allHands[1] throws.
			if (allHands[0] == this) {
				Other = allHands[1];
			} else {
				Other = allHands[0];
			}
			// Get the set of Buttons this user can focus on.
			_buttons = GameObject.FindObjectsOfType<Button>();
			// Get the set of WebButtons this user can focus on.
			_webButtons = GameObject.FindObjectsOfType<WebButton>();
			// Get the set of Apps this user can focus on.
			_apps = GameObject.FindObjectsOfType<App>();
			// Get the set of WebPanes this user can focus on.
			_webPanes = GameObject.FindObjectsOfType<WebPane>();
			// Get the keyboard.
			_keyboard = GameObject.FindObjectOfType<Keyboard>();
			// Get the set of Keys this user can focus on.
			_keys = GameObject.FindObjectsOfType<Key>();
			// Set variables for objects that are not arrays in the scene.
			_mainMenu = GameObject.FindObjectOfType<MainMenu>();
			_inputBar = GameObject.FindObjectOfType<InputBar>();
			_infoBar = GameObject.FindObjectOfType<InfoBar> ();
			// Add all buttons and apps to a list for the if statement when checking for focus.
			buttonsAndApps = new List<SceneObject> ();
			foreach (Button button in _buttons) {
				buttonsAndApps.Add (button);
			}
			foreach (App app in _apps) {
				buttonsAndApps.Add (app);
			}
			// Create an empty GameObject to track the hand transformed to be local to the web pane being pointed at.
			TipLocalToWebPane = new GameObject ().transform;
			// The tracking object is parented to the first web pane without keeping world
			// position, so its local coordinates are that pane's coordinates. At least one WebPane
			// must exist.
			TipLocalToWebPane.SetParent (_webPanes [0].transform,false);
			// Set a boolean based on this object name so that we can easily refer to it by variables like Left.
			if (this.name == "LeftHand") {
				this.Side = "Left";
			}
			if (this.name == "RightHand") {
				this.Side = "Right";
			}
			// Store Transform of the MeshRenderer Component so we know where the Hand is.
			MeshRenderer tipRenderer = gameObject.GetComponentInChildren<MeshRenderer>();
			// We have no default Mesh, so here we assign a Mesh that we know is available to be drawn.
			tipRenderer.mesh = Mesh.meshes ["sphere"];
			// Colour the thing, and make it visible above some background Meshs.
			tipRenderer.material.color = new Color(1.0f, 1.0f, 1.0f, 0.8f);
			// A render queue above 5000 makes the tip draw after ordinary geometry, so it shows
			// over background meshes.
			tipRenderer.material.renderQueue = 5001;
			Tip.gameObject.SetActive(false);
		}
		/// Called by the constructor, implements construction of this SceneObject.
		/// Never called directly by the implementer. Not used by all SceneObjects.
		///
		protected override void Init() 
		{
			// Always initialise the base first, so that standard methods and state become available.
			base.Init();
			Reaction showMainMenuReaction = new Reaction {
				ImpulseType = MainMenu.ShowMainMenu,
				Action = delegate (Impulse impulse, ImpulseDetails details) {
					// The tip is shown with the main menu only once the hands have become active
					// through movement.
					if(User.HandsActive) Tip.gameObject.SetActive (true);
				}
			};
			Reaction hideMainMenuReaction = new Reaction {
				ImpulseType = MainMenu.HideMainMenu,
				Action = delegate (Impulse impulse, ImpulseDetails details) {
					Tip.gameObject.SetActive (false);
				}
			};
			Reaction showHandsReaction = new Reaction {
				ImpulseType = ShowHands,
				Action = delegate (Impulse impulse, ImpulseDetails details) {
					Tip.gameObject.SetActive (true);
				}
			};
			Reaction hideHandsReaction = new Reaction {
				ImpulseType = HideHands,
				Action = delegate (Impulse impulse, ImpulseDetails details) {
					Tip.gameObject.SetActive (false);
				}
			};
			Tip.gameObject.SetActive (false);
		}
		/// Called by all methods marked with Segment annotations in the sourcecode of SceneObjects.
		///
		protected override void Segment()
		{
			base.Segment ();
			if (Side == "Left") {
				Vector3 p = VRender.singleton.leftHandPosition;
				// The tracked pose is mirrored on z, which flips the handedness, and the
				// conjugated rotation components match that flip. The result is then offset by
				// (0,1,-10) into scene space. Both hands must use the same transform, or they will
				// drift apart.
				p.z *= -1f;
				transform.position = p+new Vector3(0f,1f,-10f);
				Quaternion q = VRender.singleton.leftHandRotation;
				q.z *= -1f;
				q.w *= -1f;
				transform.rotation = q;
			}
			if (Side == "Right") {
				Vector3 p = VRender.singleton.rightHandPosition;
				p.z *= -1f;
				transform.position = p+new Vector3(0f,1f,-10f);
				Quaternion q = VRender.singleton.rightHandRotation;
				q.z *= -1f;
				q.w *= -1f;
				transform.rotation = q;
			}
			// lastPosition starts at zero, so the first frame adds no distance. This keeps the
			// jump from the origin to the first tracked position from counting as movement.
			if (this.lastPosition != Vector3.zero) {
				this.distanceAccum += (this.lastPosition - this.transform.position).magnitude;
			}
			// The hands only activate after more than 0.2 units of total movement. Until then the
			// rest of the method is skipped.
			if (this.distanceAccum > this.minimumMoveDistance && this.User.HandsActive == false) { 
				this.User.HandsActive = true;
                if (this._mainMenu.GetState(StateType.VISIBLE).IsOn())
                    showHandsImpulse.Issue ();
			}
			this.lastPosition = this.transform.position;
			if (!this.User.HandsActive) {
				return;
			}
			if (_holdingWebPane == null) {
				// Iterate over all (hand) buttons and determine whether to focus on them.
				WebButton focusOnWebButton = null;

				if (_webButtons != null) { 
					float webbuttonMinDist = 0.0F;
					foreach (WebButton b in _webButtons) {
						if (b.IsFocusable ()) {
							float currentWebButtonDistance = Vector3.Distance (Tip.position, b.transform.position);
							if (currentWebButtonDistance < minFocusButtonDistance) {
								if (focusOnWebButton == null) {
									focusOnWebButton = b;
									webbuttonMinDist = currentWebButtonDistance;
								} else {
									if (currentWebButtonDistance < webbuttonMinDist) {
										focusOnWebButton = b;
										webbuttonMinDist = currentWebButtonDistance;
									}
								}
							}
						}
					}
				}
				// Since we can only focus on one button or app at a time, and there cannot be one in the place of the other we
				// iterate over their collective lists here.
				Button focusOnButton = null;
				App focusOnApp = null;
				if (_apps != null) {
					float objectMinDist = 0.0F;
					SceneObject focusOnObject = null;
					foreach (SceneObject o in buttonsAndApps) {
						if (o.IsFocusable ()) {
							float currentButtonDistance = Vector3.Distance (Tip.position, o.transform.position);
							// Buttons and apps share one nearest-first search within 0.05 units,
							// so only the single closest of the two kinds can win.
							if (currentButtonDistance < minFocusButtonDistance) {
								if (focusOnObject == null) {
									focusOnObject = o;
									objectMinDist = currentButtonDistance;
								} else {
									if (currentButtonDistance < objectMinDist) {
										focusOnObject = o;
										objectMinDist = currentButtonDistance;
									}
								}
							}
						}
					}
					if (focusOnObject != null) {
						// An exact type check is used here, so a subclass of App would be treated
						// as a Button.
						if (focusOnObject.GetType () == typeof(App)) {
							focusOnApp = (App)focusOnObject;
						} else {
							focusOnButton = (Button)focusOnObject;
						}
					}
				}

				// We do the same thing for web panes, but we have a minimum focus distance
				WebPane focusOnWebPane = null;
				InputBar focusOnInputBar = null;
				if (_webPanes != null) { 
					float minDist = 0.0F;
					foreach (WebPane w in _webPanes) {
						if (w.IsFocusable ()) {
							// Check the z position of the tip relative to the web pane. If it is negative, we are not pointing at this webpane.
							TipLocalToWebPane.position = Tip.position;
							// The tip is moved into the pane's local space, and the sign is
							// flipped so that a positive value means the tip is in front of the
							// pane. TipLocalToWebPane is parented only to _webPanes[0], so this
							// measures against that first pane whatever w is.
							float ourHandDist = -this.TipLocalToWebPane.localPosition.z;
							Other.TipLocalToWebPane.position=Other.Tip.position;
							float otherHandDist = -Other.TipLocalToWebPane.localPosition.z;
							if (ourHandDist < 0) {
								continue;
							}
							// When the other hand is in front and closer, this hand gives up the
							// pane, so only one hand points at a pane at a time.
							if (otherHandDist > 0 && otherHandDist < ourHandDist) {
								_focusingWebPane = null;
								continue;
							} 

							float currentWebPaneDistance = Vector3.Distance (Tip.position, w.transform.position);
							if (currentWebPaneDistance < minFocusWebPaneDistance) {
								if (focusOnWebPane == null) {
									focusOnWebPane = w;
									minDist = currentWebPaneDistance;
								} else {
									if (currentWebPaneDistance < minDist) {
										focusOnWebPane = w;
										minDist = currentWebPaneDistance;
									}
								}
							}
						}
					}
					// Once we've determined the closest WebPane, check to see if we are pointing at the address bar InputBar.
					if (focusOnWebPane != null) {
						// The address bar region grows once the bar is active. It starts at a
						// local y below -0.5 and becomes below -0.33 while active, so a bar that
						// has opened stays easy to keep focus on.
						if ((focusOnWebPane.InputBar.GetState (StateType.ACTIVE).IsOff() && TipLocalToWebPane.localPosition.y < -0.5f) ||
						  (focusOnWebPane.InputBar.GetState(StateType.ACTIVE).IsOn() && TipLocalToWebPane.localPosition.y < -0.33f)) {
							focusOnInputBar = focusOnWebPane.InputBar;
						} else {
							// If we're not pointing at it we set the position of the pointer object to
							// the position of the hand.
							focusOnWebPane.Pointer.transform.position = Tip.position; 
							// The pointer is projected onto the pane plane (z 0) and clamped to
							// the -0.5..0.5 square, so a click never lands outside the page.
							focusOnWebPane.Pointer.transform.localPosition = new Vector3(Mathf.Clamp(focusOnWebPane.Pointer.transform.localPosition.x, -0.5f, 0.5f), Mathf.Clamp(focusOnWebPane.Pointer.transform.localPosition.y, -0.5f, 0.5f), 0f);
						}
					} 
				}
				// Iterate over all keys, finding the closest one we are focusing on.
				Key focusOnKey = null;
				if (_keyboard != null && _keyboard.GetState (StateType.ENABLE).IsOn() && _keys != null && _keys.Length > 0) {
					float keyMinDist = 0.0f;
					foreach (Key k in _keys) {
						float currentKeyDist = Vector3.Distance(Tip.position, k.transform.position);
						if (currentKeyDist < minFocusButtonDistance) {
							if (focusOnKey == null) {
								focusOnKey = k;
								keyMinDist = currentKeyDist;
							} else {
								if (currentKeyDist < keyMinDist) {
									focusOnKey = k;
									keyMinDist = currentKeyDist;
								}
							}
						}
					}
				}
				// Override the focusOn for objects and webpane if the menu is not visible.
				// Close the keyboard or minimize the input bar etc.
				if (_mainMenu.GetState (StateType.VISIBLE).IsOff ()) {
					if (VEngine.IsInputBlocked == false) {
						if (focusOnWebPane != null) {
							showImpulse.Issue (new ImpulseDetails{ Visible = _inputBar });
							showImpulse.Issue (new ImpulseDetails{ Visible = _keyboard });
							showHandsImpulse.Issue ();
							proximityOnImpulse.Issue ();
							VEngine.SetInputBlocked (true);
							HandTouchingUI = true;
						}
					} else {
						// HandTouchingUI is true
						// focusOnWebPane is null
						// focusOnInputBar is null
						// _keyboard does not contain the hand tip.
						if (HandTouchingUI == true && focusOnWebPane == null && focusOnInputBar == null && _keyboard.IsTouching(Tip.transform.position, minFocusKeyboardDistance) == false) {
							hideImpulse.Issue (new ImpulseDetails{ Visible = _inputBar });
							hideImpulse.Issue (new ImpulseDetails{ Visible = _keyboard });
							hideHandsImpulse.Issue ();
							proximityOffImpulse.Issue ();
							VEngine.SetInputBlocked (false);
							HandTouchingUI = false;
						}
					}
				}
				// Override if there is already something else in play.
				if (focusOnKey != null) {
					focusOnInputBar = null;
					focusOnWebButton = null;
					focusOnWebPane = null;
					focusOnApp = null;
					focusOnButton = null;
				} else if (focusOnWebButton != null) {
					focusOnInputBar = null;
					focusOnWebPane = null;
					focusOnApp = null;
					focusOnButton = null;
				} else if (focusOnInputBar != null) {
					focusOnWebPane = null;
					focusOnApp = null;
					focusOnButton = null;
				} else if (focusOnWebPane != null) {
					focusOnApp = null;
					focusOnButton = null;
				} else if (focusOnApp != null) {
					focusOnButton = null;
				}
				if (_focusingButton != null && focusOnButton == null) {
					focusOffImpulse.Issue (new ImpulseDetails {Focus = _focusingButton});
					_focusingButton = null;
				}
				if (focusOnButton != null && focusOnButton != _focusingButton) {
					focusOnImpulse.Issue (new ImpulseDetails {Focus = focusOnButton});
					_focusingButton = focusOnButton;
				} 
				// Again, for web buttons.
				if (_focusingWebButton != null && focusOnWebButton == null) {
					focusOffImpulse.Issue (new ImpulseDetails {Focus = _focusingWebButton});
					_focusingWebButton = null;
				}
				if (focusOnWebButton != null && focusOnWebButton != _focusingWebButton) {
					focusOnImpulse.Issue (new ImpulseDetails {Focus = focusOnWebButton});
					_focusingWebButton = focusOnWebButton;
				}
				// ...and for apps
				if (_focusingApp != null && focusOnApp == null) {
					focusOffImpulse.Issue (new ImpulseDetails {Focus = _focusingApp});
					_focusingApp = null;
				}
				if (focusOnApp != null && focusOnApp != _focusingApp) {
					focusOnImpulse.Issue (new ImpulseDetails {Focus = focusOnApp});
					_focusingApp = focusOnApp;
				}
				//Webpanes
				if (_focusingWebPane != null && focusOnWebPane == null) {
					activeOffImpulse.Issue (new ImpulseDetails {Active = _focusingWebPane});
					_focusingWebPane = null;
				}
				if (_focusingInputBar != null && focusOnInputBar == null) {
					focusOffImpulse.Issue (new ImpulseDetails	{ Focus = _focusingInputBar	});
					_focusingInputBar = null;
				} 
				if (focusOnInputBar != null && focusOnInputBar != _focusingInputBar) {
					// Check the other hand if it is holding an inputbar. The user should not be able to focus on another inputbar.
					if(Other.HoldingWebPane != null && focusOnInputBar == Other.HoldingWebPane.InputBar) {
						// Do not allow this hand to focus on that inputbar.
					} else {
						_focusingInputBar = focusOnInputBar;
						focusOnImpulse.Issue (new ImpulseDetails{ Focus = focusOnInputBar });
					}
				}
				// The pane held by the other hand is skipped so the holder keeps exclusive control
				// of it.
				if (focusOnWebPane != null && focusOnWebPane != _focusingWebPane && focusOnWebPane != Other.HoldingWebPane) {
					// Set this webpane back as the one we're focused on
					_focusingWebPane = focusOnWebPane;
					focusOnImpulse.Issue (new ImpulseDetails{ Focus = focusOnWebPane });
					activeOnImpulse.Issue (new ImpulseDetails {Active = focusOnWebPane});
				} 
				// For keys:
				if (_focusingKey != null && focusOnKey == null) {
					focusOffImpulse.Issue (new ImpulseDetails {Focus = _focusingKey});
					_focusingKey = null;
				}
				if (focusOnKey != null && focusOnKey != _focusingKey) {
					// The old key is sent focus-off before the new key gets focus-on, so a key
					// never keeps focus after the hand moves on. When no key was focused before,
					// the off impulse carries null.
					focusOffImpulse.Issue (new ImpulseDetails {Focus = _focusingKey});
					_focusingKey = focusOnKey;
					focusOnImpulse.Issue (new ImpulseDetails {Focus = focusOnKey});
				}
			}
			/// Iterate over all controller flags to check if any are set or unset, so we can call commands
			/// on focused objects.
			/// 
			SetControllerFlags();
			if ((Side == "Left" && this.leftIndexTriggerSet) ||
				(Side == "Right" && this.rightIndexTriggerSet))
			{
				if (_focusingButton != null) {
					if (_focusingButton.GetState (StateType.ACTIVE).IsOff()) {
						activeOnImpulse.Issue (new ImpulseDetails { Active = _focusingButton });
					} else {
						activeOffImpulse.Issue (new ImpulseDetails{ Active = _focusingButton});
					}
				}
				if (_focusingWebButton != null) {
					if (_focusingWebButton.GetState (StateType.ACTIVE).IsOff()) {
						activeOnImpulse.Issue (new ImpulseDetails{ Active = _focusingWebButton});
					} else {
						activeOffImpulse.Issue (new ImpulseDetails{ Active =  _focusingWebButton});
					}
				}
				if (_focusingApp != null) {
					if (_focusingApp.GetState (StateType.ACTIVE).IsOff()) {
						activeOnImpulse.Issue (new ImpulseDetails{ Active = _focusingApp});
					} else {
						activeOffImpulse.Issue (new ImpulseDetails{ Active = _focusingApp});
					}
				}
				// A click is only sent when neither hand is holding this pane, so a grab or move
				// does not also click the page.
				if (_focusingWebPane != null && _holdingWebPane == null && _focusingWebPane != Other.HoldingWebPane) {
					VEngine.SendBrowserMouseClickEvent (_focusingWebPane.Pointer.transform.localPosition, false);
				}
				if (_focusingInputBar != null)
					submitImpulse.Issue ();
				if (_focusingKey != null && _focusingKey.GetState (StateType.ACTIVE).IsOff())
					activeOnImpulse.Issue (new ImpulseDetails{ Active = _focusingKey });
			}
			if ((Side == "Left" && this.leftGripTriggerSet) ||
				(Side == "Right" && this.rightGripTriggerSet))
			{
				// If the other hand already holds a pane, this grip scales it instead of grabbing
				// a second one. The starting spacing and scale are captured once here and used
				// every frame while the grip is held.
				if (Other.HoldingWebPane != null) {// Scale
					scaling = true;
					initialScaleDistance = Vector3.Distance (transform.position, Other.transform.position);
					initialScale = WebPaneScale.transform.localScale. x;
					(new Impulse(ImpulseType.DragStart)).Issue(new ImpulseDetails{Drag = Other.HoldingWebPane});
				}  else if (_focusingWebPane != null) {// Grab
					_holdingWebPane = _focusingWebPane;
					// Reparenting with worldPositionStays true keeps the pane where it is on
					// screen and from then on it moves with the hand. Release puts it back under
					// UnheldWebPaneParent.
					WebPaneRoot.transform.SetParent (transform, true);
					activeOffImpulse.Issue (new ImpulseDetails{ Active =  _holdingWebPane});
					focusOffImpulse.Issue(new ImpulseDetails{ Focus = _holdingWebPane});
				}
			}
			if ((Side == "Left" && this.leftGripTriggerUnset) ||
				(Side == "Right" && this.rightGripTriggerUnset)) {
				if (scaling) {// Unscale
					(new Impulse(ImpulseType.DragStop)).Issue(new ImpulseDetails{Drag = Other.HoldingWebPane});
					scaling = false;
				}
				if (_holdingWebPane != null) { // Release
					(new Impulse(ImpulseType.DragStop)).Issue(new ImpulseDetails{Drag = _holdingWebPane});
					WebPaneRoot.transform.SetParent (UnheldWebPaneParent);
					activeOnImpulse.Issue (new ImpulseDetails{ Active = _holdingWebPane});
					_holdingWebPane = null;
				}
			}
			if ((Side == "Left" && this.leftGripTrigger) ||
				(Side == "Right" && this.rightGripTrigger)) {
				if (scaling) {
					// Scale follows the ratio of the current hand spacing to the spacing when the
					// grip started. Example: initialScale 1, started 0.4 apart, now 0.6 apart,
					// giving 1.5. If both hands start at the same point, initialScaleDistance is
					// zero and the result is infinite or NaN.
					float newScale = initialScale * Vector3.Distance (transform.position, Other.transform.position) / initialScaleDistance;
					WebPaneScale.localScale = new Vector3 (newScale, newScale, newScale);
				}
			}
			// This must run after all edge handling, or a press would be processed again on the
			// next frame.
			UnsetControllerFlags();
		}
		/// <summary>
		/// This is edge detection with hysteresis at 0.4. Set fires once when an axis rises above
		/// the threshold, and Unset fires once when it falls back to 0.4 or below. Each edge flag
		/// lasts a single Segment, because UnsetControllerFlags clears it at the end.
		/// </summary>
		protected void SetControllerFlags()
		{
			if (Side == "Right") {
				if (Mathf.Abs (GetAxis ("RightIndexTrigger")) <= analogDirectionalThreshold && rightIndexTrigger) {
					rightIndexTriggerUnset = true;
					rightIndexTrigger = false;
				} 
				if (GetAxis ("RightIndexTrigger") > analogDirectionalThreshold && rightIndexTrigger == false) {
					rightIndexTriggerSet = true;
					rightIndexTrigger = true;
				}
				if (Mathf.Abs (GetAxis ("RightGripTrigger")) <= analogDirectionalThreshold && rightGripTrigger) {
					rightGripTriggerUnset = true;
					rightGripTrigger = false;
				} 
				if (GetAxis ("RightGripTrigger") > analogDirectionalThreshold && rightGripTrigger == false) {
					rightGripTriggerSet = true;
					rightGripTrigger = true;
				}
			}
			if (Side == "Left") {
				if (Mathf.Abs (GetAxis ("LeftIndexTrigger")) <= analogDirectionalThreshold && leftIndexTrigger) {
					leftIndexTriggerUnset = true;
					leftIndexTrigger = false;
				} 
				if (GetAxis ("LeftIndexTrigger") > analogDirectionalThreshold && leftIndexTrigger == false) {
					leftIndexTriggerSet = true;
					leftIndexTrigger = true;
				}
				if (Mathf.Abs (GetAxis ("LeftGripTrigger")) <= analogDirectionalThreshold && leftGripTrigger) {
					leftGripTriggerUnset = true;
					leftGripTrigger = false;
				} 
				if (GetAxis ("LeftGripTrigger") > analogDirectionalThreshold && leftGripTrigger == false) {
					leftGripTriggerSet = true;
					leftGripTrigger = true;
				}
			}
		}
		protected void UnsetControllerFlags()
		{
			leftIndexTriggerSet = leftIndexTriggerUnset = false;
			rightIndexTriggerSet = rightIndexTriggerUnset = false;
			leftGripTriggerSet = leftGripTriggerUnset = false;
			rightGripTriggerSet = rightGripTriggerUnset = false;
		}
		protected float GetAxis (string name)
		{
			return Input.GetAxis (name);
		}
	}
}
