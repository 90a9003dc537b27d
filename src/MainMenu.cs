/*
 * Runs the main menu, which consists of a Top button taken from the TopMenu object and a grid of
 * App tiles with six per row, read from Row (i) children in Construct. Init adds visible, active
 * and enabled states and builds the reactions. ShowMainMenu blocks engine input, turns all three
 * states on, and shows Top and every tile with a url, while HideMainMenu reverses these steps and
 * unblocks input. Focus is either a tile held in CurrentFocus or Top, tracked through Top's FOCUS
 * state, and the directional reactions move between them. The active state is dropped when a web
 * app loads or the library is shown, and it returns on HideBrowser or on an ActiveOn that names
 * the menu.
 */
using System.Collections.Generic;


namespace V
{
public class MainMenu : SceneObject
{
	public static ImpulseType ShowMainMenu = new ImpulseType();
	public static ImpulseType HideMainMenu = new ImpulseType();

	protected Button Top;
	protected App currentFocus;
	private Impulse visibleOnImpulse = new Impulse(ImpulseType.Show);
	private Impulse visibleOffImpulse = new Impulse(ImpulseType.Hide);
	private Impulse focusOnImpulse = new Impulse(ImpulseType.FocusOn);
	private Impulse focusOffImpulse = new Impulse(ImpulseType.FocusOff);
	private Impulse activeOnImpulse = new Impulse(ImpulseType.ActiveOn);
	private Impulse activeOffImpulse = new Impulse(ImpulseType.ActiveOff);
	private Impulse hideMainMenuImpulse = new Impulse(HideMainMenu);
	private Impulse showMainMenuImpulse = new Impulse(ShowMainMenu);
	private Impulse submitImpulse = new Impulse(ImpulseType.Submit);
	List<Label> labels = new List<Label>();
	/// <summary>
	/// Tiles indexed [row][column] with six per row; SetBookmark maps a flat index with / 6 and %
	/// 6.
	/// </summary>
	List<List<App>> appRows = new List<List<App>>();

	public MainMenu(GameObject g):base(g){}

	public App CurrentFocus
	{
		get 
		{ 
			return currentFocus;
		}
		set
		{
			// Every set issues FocusOn with the new value, including null, so moving up from row 0
			// announces null before Top gets its own FocusOn.
			currentFocus = value;
			focusOnImpulse.Issue(new ImpulseDetails{Focus=currentFocus});
		}
	}

	protected override void Init()
	{
		// Register States
		var visibleState = new AnimatedState();
		// All three states are added before any transition is set, and only the active state gets
		// 0.2 transitions here.
		AddState(SceneObject.StateType.VISIBLE, visibleState);
		var activeState = new AnimatedState();
		AddState(SceneObject.StateType.ACTIVE, activeState);
		var enabledState = new AnimatedState();
		AddState(SceneObject.StateType.ENABLE, enabledState);

		// Register Reactions
		activeState.Becoming = new TemporalTransition{duration=0.2f, Modifiers=new List<Modifier>()};
		activeState.Ceasing = new TemporalTransition{duration=0.2f, Modifiers = new List<Modifier>()};


		//Input
		Reaction directionalUp = new Reaction{ ImpulseType = ImpulseType.DirectionalUp, Condition = (details)=>activeState.IsOn(), 
			Action = (impulse, details)=>{
				int r;
				int c;
				if(FindIndex(CurrentFocus, out r, out c))
				{
					// From row 0, up leaves the grid for Top by clearing CurrentFocus and focusing
					// Top. With focus on Top, FindIndex fails on the null focus, so a further up
					// does nothing.
					if(r>0)
						CurrentFocus = appRows[r-1][c];
					else if(r==0)
					{
						CurrentFocus = null;
						focusOnImpulse.Issue(new ImpulseDetails{Focus=Top});
					}
				}
			}
		};
		
		Reaction directionalLeft = new Reaction{ ImpulseType = ImpulseType.DirectionalLeft, Condition = (details)=>activeState.IsOn(), 
			Action = (impulse, details)=>{
				int r;
				int c;
				if(FindIndex(CurrentFocus, out r, out c))
				{
					// Left and right stay inside the row: from [1][0] left is ignored, and from
					// [1][5] right is ignored.
					if(c>0)
						CurrentFocus = appRows[r][c-1];
				}
			}
		};
		
		Reaction directionalRight = new Reaction{ ImpulseType = ImpulseType.DirectionalRight, Condition = (details)=>activeState.IsOn(), 
			Action = (impulse, details)=>{
				int r;
				int c;
				if(FindIndex(CurrentFocus, out r, out c))
				{
					if(c<appRows[r].Count-1)
						CurrentFocus = appRows[r][c+1];
				}
			}
		};
		
		Reaction directionalDown = new Reaction{ ImpulseType = ImpulseType.DirectionalDown, Condition = (details)=>activeState.IsOn(), 
			Action = (impulse, details)=>{
				// Top's FOCUS state, not CurrentFocus, decides whether down leaves Top, and it
				// lands on [0][1], the second tile of the first row, rather than on [0][0].
				if( Top.GetState(SceneObject.StateType.FOCUS).IsOn())
				{
					CurrentFocus = appRows[0][1];
				}
				else
				{	int r;
					int c;
					if(FindIndex(CurrentFocus, out r, out c))
					{
						// Down stops at row 2, so focus reaches row 2 at most; [1][4] goes to
						// [2][4].
						if(r<2)
							CurrentFocus = appRows[r+1][c];
					}
				}
			}
		};

		Reaction submit = new Reaction{ ImpulseType = ImpulseType.Submit, Condition = (details)=>activeState.IsOn(), 
			Action = (impulse, details)=>{
				// With Top focused, Submit activates Top. Otherwise it toggles the focused tile,
				// issuing ActiveOn when its active state is off and ActiveOff when it is on.
				if( Top.GetState(SceneObject.StateType.FOCUS).IsOn())
				{
					activeOnImpulse.Issue(new ImpulseDetails{Active=Top});
				}
				else
				{
					if(CurrentFocus.GetState(SceneObject.StateType.ACTIVE).IsOff())
						activeOnImpulse.Issue(new ImpulseDetails{Active=CurrentFocus});
					else
						activeOffImpulse.Issue(new ImpulseDetails{Active=CurrentFocus});
				}
			}
		};

		Reaction enter = new Reaction{ ImpulseType = ImpulseType.Enter,
			Condition = (details)=>activeState.IsOn() && CurrentFocus!=null,
			Action = (impulse, details)=>{
				// Enter adds a non-null focus check before re-issuing Submit, and because focus on
				// Top leaves CurrentFocus null, Enter is ignored there.
				submitImpulse.Issue();
			}
		};

		// Local 
		Reaction showMainMenu = new Reaction{ ImpulseType = ShowMainMenu,
			Condition = (details)=>visibleState.IsOff(), 
			Action=(impulse, details)=>{
				// Input stays blocked while the menu shows, and hideMainMenu unblocks it again.
				// The states go on in the order enabled, visible, active.
				VEngine.SetInputBlocked(true);
				enabledState.Become();
				visibleState.Become();
				activeState.Become();
				visibleOnImpulse.Issue(new ImpulseDetails{Visible = Top});
				foreach(var r in appRows)
					foreach(var c in r)
						if(c.url != null && c.url.Length>0)
							visibleOnImpulse.Issue(new ImpulseDetails{Visible = c});
				// A first show focuses [0][0], while later shows repeat FocusOn for the remembered
				// tile. If focus was last on Top, CurrentFocus is null, so [0][0] takes focus
				// again.
				if(CurrentFocus == null)
					CurrentFocus = appRows[0][0];
				else
					focusOnImpulse.Issue(new ImpulseDetails{Focus=CurrentFocus});
			}
		};

		// This reaction has no condition, so it also runs while the menu is already hidden,
		// issuing Hide again and unblocking input.
		Reaction hideMainMenu = new Reaction{ ImpulseType = HideMainMenu,
			Action=(impulse, details)=>{
				visibleOffImpulse.Issue(new ImpulseDetails{Visible = Top});
				foreach(var r in appRows)
					foreach(var c in r)
						if(c.url != null && c.url.Length>0)
							visibleOffImpulse.Issue(new ImpulseDetails{Visible = c});
				// States go off in the reverse of the showing order, and input is unblocked last.
				activeState.Cease();
				visibleState.Cease();
				enabledState.Cease();
				VEngine.SetInputBlocked(false);
			}
		};

		// Outer
		Reaction cancel = new Reaction{ ImpulseType = ImpulseType.Cancel,
			Condition = (details)=>visibleState.Status==State.StatusType.BEING && activeState.Status==State.StatusType.BEING,
			Action=(impulse, details)=>{
				hideMainMenuImpulse.Issue();
			}
		};

		// A WebPinOn hides the whole menu by way of the menu's own HideMainMenu impulse.
		Reaction hideMainMenuBecauseWebPinOn = new Reaction{ ImpulseType = WebPane.WebPinOn,
			Action=(impulse, details)=>{
				hideMainMenuImpulse.Issue();
			}
		};


		Reaction activeOn = new Reaction{ImpulseType = ImpulseType.ActiveOn, 
			Condition=(details)=>details.Active==this, 
			Action=(impulse, details)=>{
				// The cast to object lets ?? choose between an App and the Button Top.
				activeState.Become();
				// Input comes back from the library: its tiles took the focus, so the menu's last
				// focus, a tile or the top button, takes it again.
				focusOnImpulse.Issue(new ImpulseDetails{Focus = (object)CurrentFocus ?? Top});
			}
		};

		// Loading an app takes the active state away, and HideBrowser below brings it back
		// together with the remembered focus.
		Reaction cease = new Reaction{ ImpulseType = WebPane.LoadApp, Condition=(details)=>activeState.IsOn(),
			Action=(impulse, details)=>{
				activeState.Cease();
			}
		};

		// Showing the library takes input away too; the library's Cancel hands it back.
		Reaction ceaseForLibrary = new Reaction{ ImpulseType = Library.ShowLibrary, Condition=(details)=>activeState.IsOn(),
			Action=(impulse, details)=>{
				activeState.Cease();
			}
		};

		// The active state is restored only while it is off. A null CurrentFocus, as left by
		// focusing Top, gets no FocusOn here.
		Reaction become = new Reaction{ ImpulseType = WebPane.HideBrowser, Condition=(details)=>activeState.IsOff(),
			Action=(impulse, details)=>{
				activeState.Become();
				if(CurrentFocus != null)
				{
					focusOnImpulse.Issue(new ImpulseDetails{Focus = CurrentFocus});
				}
			}
		};
	}

	private void ResetButtons()
	{
		// Setting Status directly puts both of Top's states at NONBEING without running their
		// transitions.
		Top.GetState(SceneObject.StateType.FOCUS).Status = State.StatusType.NONBEING;
		Top.GetState(SceneObject.StateType.ACTIVE).Status = State.StatusType.NONBEING;
	}

	protected override void Construct()
	{
		// GameObject.Find searches the whole scene, so Top is not required to be a child of this
		// object.
		Top = GameObject.Find("TopMenu").GetComponentInChildren<Button>();
		foreach(var l in GetComponentsInChildren<Label>())
			labels.Add(l);
		for(int i=0;;i++)
		{
			var row = FindChild("Row (" + i + ")");
			if(row==null)
				break;
			appRows.Add(new List<App>());
			// Rows are read until the first missing Row (i), and each row must have App (0) to App
			// (5) somewhere below it.
			for(int j = 0; j<6; j++)
			{
				var app = FindChild(row, "App (" + j + ")");
				appRows[i].Add(app.GetComponentInChildren<App>());
			}
		}
	}

	protected bool FindIndex(App app, out int rowIndex, out int columnIndex)
	{
		rowIndex = -1;
		columnIndex = -1;
		
		for(int r = 0; r<appRows.Count; r++)
			for(int c = 0; c<appRows[r].Count; c++)
			{
				if(appRows[r][c] == app)
				{
					rowIndex=r;
					columnIndex=c;
					return true;
				}
			}
		return false;
	}

	public void SetBookmark(int index, string url, string title, string iconName)
	{
		// Index 8 maps to row 1, column 2; an index past the grid fails at the list lookup.
		var r = index/6;
		var c = index%6;
		var app = appRows[r][c];
		app.SetURL(url);
		app.SetTitle(title);
		app.SetIcon(iconName);

	}
}
}
