/*
 * Maps keyboard keys to impulses every Update. GetKeyDown gives one-shot events, and GetKey gives
 * events that repeat every frame while a key is held. Arrow keys do both: one directional step on
 * press, plus a continuous move of fixed magnitude 0.5 with deltaTime while held. Return is routed
 * by the web pane's ENABLE state: to the browser as "GO", or to submit and keyboard focus.
 * Letters, digits and a few symbols go out as text through the KeyboardInput impulse. Start looks
 * up the Keyboard, InputBar and WebPane that Update dereferences when Return is pressed.
 */
namespace V
{
    public class UserKeyboard : MonoBehaviour
    {
        private Impulse leftImpulse = new Impulse(ImpulseType.DirectionalLeft);
        private Impulse rightImpulse= new Impulse(ImpulseType.DirectionalRight);
        private Impulse upImpulse = new Impulse(ImpulseType.DirectionalUp);
        private Impulse downImpulse = new Impulse(ImpulseType.DirectionalDown);
        private Impulse horizontalImpulse = new Impulse(ImpulseType.MoveHorizontal);
        private Impulse verticalImpulse = new Impulse(ImpulseType.MoveVertical);
        private Impulse enterImpulse = new Impulse(ImpulseType.Enter);
        private Impulse submitImpulse = new Impulse(ImpulseType.Submit);
        private Impulse cancelImpulse = new Impulse(ImpulseType.Cancel);
        private Impulse keyboardImpulse = new Impulse(KeyboardInput);
        /// <summary>
        /// Public so receivers can react to typed characters. This is a separate type from
        /// InputBar.CharacterInput, which the gamepad uses.
        /// </summary>
        public static ImpulseType KeyboardInput = new ImpulseType();

        public UserKeyboard(GameObject g) : base(g) { }

        /// <summary>
        /// FindObjectOfType yields null when no object exists, and a later Return press then fails
        /// on that reference.
        /// </summary>
        public override void Start()
        {
            _keyboard = FindObjectOfType<Keyboard>();
            _inputBar = FindObjectOfType<InputBar>();
            _webPane = FindObjectOfType<WebPane>();
        }

        private Keyboard _keyboard;
        private InputBar _inputBar;
        private WebPane _webPane;

        public override void Update()
        {
            // These fire once on the frame the key goes down.
            if (Input.GetKeyDown(KeyCode.LeftArrow))
                this.leftImpulse.Issue();

            if (Input.GetKeyDown(KeyCode.RightArrow))
                this.rightImpulse.Issue();

            if (Input.GetKeyDown(KeyCode.UpArrow))
                this.upImpulse.Issue();

            if (Input.GetKeyDown(KeyCode.DownArrow))
                this.downImpulse.Issue();

            // These fire on every frame the key is held, including the first, so that frame also
            // carries a DirectionalLeft. Holding left and right together issues -0.5 and +0.5 on
            // the same frame.
            if (Input.GetKey(KeyCode.LeftArrow))
                this.horizontalImpulse.Issue(new ImpulseDetails()
                {
                    Magnitude = -.5f,
                    DeltaTime = Time.deltaTime,
                });

            if (Input.GetKey(KeyCode.RightArrow))
                this.horizontalImpulse.Issue(new ImpulseDetails()
                {
                    Magnitude = .5f,
                    DeltaTime = Time.deltaTime,
                });

            if (Input.GetKey(KeyCode.UpArrow))
                this.verticalImpulse.Issue(new ImpulseDetails()
                {
                    Magnitude = .5f,
                    DeltaTime = Time.deltaTime,
                });

            if (Input.GetKey(KeyCode.DownArrow))
                this.verticalImpulse.Issue(new ImpulseDetails()
                {
                    Magnitude = -.5f,
                    DeltaTime = Time.deltaTime,
                });

            // Enter goes out on every Return press, whatever the routing below does.
            if (Input.GetKeyDown(KeyCode.Return))
                this.enterImpulse.Issue();

            if (Input.GetKeyDown(KeyCode.Return))
            {
                // With the web pane enabled, Return is sent to the browser as "GO", and no submit
                // or focus change happens.
                if (this._webPane.GetState(SceneObject.StateType.ENABLE).IsOn()) // extra condition
                {                 
                    VEngine.SendBrowserKey("GO");
                }

                else
                {
                    // Submit is suppressed while the input bar is active, so Return there does not
                    // submit.
                    if (this._inputBar.GetState(SceneObject.StateType.ACTIVE).IsOff())
                    {
                        this.submitImpulse.Issue();
                    }

                    // An active keyboard with no focus gets its default key as a starting point,
                    // as the gamepad does on Submit.
                    if (this._keyboard.GetState(SceneObject.StateType.ACTIVE).IsOn() && this._keyboard.CurrentFocus == null)
                    {
                        this._keyboard.CurrentFocus = this._keyboard.DefaultKey;
                    }
                }
            }
                

            // F1 and Escape are both cancel. Pressing both on the same frame issues two cancels.
            if (Input.GetKeyDown(KeyCode.F1) || Input.GetKeyDown(KeyCode.Escape))
                this.cancelImpulse.Issue();

            // Letters are always sent as uppercase. Shift is not consulted for them.
            if (Input.GetKeyDown(KeyCode.A))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "A" });

            if (Input.GetKeyDown(KeyCode.B))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "B" });

            if (Input.GetKeyDown(KeyCode.C))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "C" });

            if (Input.GetKeyDown(KeyCode.D))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "D" });

            if (Input.GetKeyDown(KeyCode.E))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "E" });

            if (Input.GetKeyDown(KeyCode.F))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "F" });

            if (Input.GetKeyDown(KeyCode.G))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "G" });

            if (Input.GetKeyDown(KeyCode.H))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "H" });

            if (Input.GetKeyDown(KeyCode.I))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "I" });

            if (Input.GetKeyDown(KeyCode.J))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "J" });

            if (Input.GetKeyDown(KeyCode.K))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "K" });

            if (Input.GetKeyDown(KeyCode.L))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "L" });

            if (Input.GetKeyDown(KeyCode.M))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "M" });

            if (Input.GetKeyDown(KeyCode.N))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "N" });

            if (Input.GetKeyDown(KeyCode.O))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "O" });

            if (Input.GetKeyDown(KeyCode.P))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "P" });

            if (Input.GetKeyDown(KeyCode.Q))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "Q" });

            if (Input.GetKeyDown(KeyCode.R))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "R" });

            if (Input.GetKeyDown(KeyCode.S))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "S" });

            if (Input.GetKeyDown(KeyCode.T))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "T" });

            if (Input.GetKeyDown(KeyCode.U))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "U" });

            if (Input.GetKeyDown(KeyCode.V))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "V" });

            if (Input.GetKeyDown(KeyCode.W))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "W" });

            if (Input.GetKeyDown(KeyCode.X))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "X" });

            if (Input.GetKeyDown(KeyCode.Y))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "Y" });

            if (Input.GetKeyDown(KeyCode.Z))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "Z" });

            // Only the top-row digit keys are mapped; the number pad sends nothing.
            if (Input.GetKeyDown(KeyCode.Alpha0))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "0" });

            if (Input.GetKeyDown(KeyCode.Alpha1))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "1" });

            if (Input.GetKeyDown(KeyCode.Alpha2))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "2" });

            if (Input.GetKeyDown(KeyCode.Alpha3))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "3" });

            if (Input.GetKeyDown(KeyCode.Alpha4))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "4" });

            if (Input.GetKeyDown(KeyCode.Alpha5))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "5" });

            if (Input.GetKeyDown(KeyCode.Alpha6))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "6" });

            if (Input.GetKeyDown(KeyCode.Alpha7))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "7" });

            if (Input.GetKeyDown(KeyCode.Alpha8))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "8" });

            if (Input.GetKeyDown(KeyCode.Alpha9))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "9" });

            if (Input.GetKeyDown(KeyCode.Space))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = " " });

            // Backspace sends the "DELETE" token, the same text the gamepad's X button sends.
            if (Input.GetKeyDown(KeyCode.Backspace))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "DELETE" });

            if (Input.GetKeyDown(KeyCode.Period))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "." });

            if (Input.GetKeyDown(KeyCode.Slash))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "/" });

            if (Input.GetKeyDown(KeyCode.Underscore))
                this.keyboardImpulse.Issue(new ImpulseDetails { Input = "_" });

            // Only Shift+Semicolon produces ":". A plain semicolon sends nothing.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                if (Input.GetKeyDown(KeyCode.Semicolon))
                    this.keyboardImpulse.Issue(new ImpulseDetails { Input = ":" });
            }
            // A new ShowInfoBar impulse is created and issued on every frame a Shift key is held,
            // so typing ":" also issues it.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                new Impulse(InfoBar.ShowInfoBar).Issue();
        }
    }
}
