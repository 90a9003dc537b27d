/*
 * Drives a grid of App tiles read from child rows named "Row (i)", each holding three tiles "App
 * (0)" to "App (2)", together with the library's visible and active animated states. Construct
 * fills appRows in row order. Init builds both states and the reactions that read them, then adds
 * the states under VISIBLE and ACTIVE. Directional reactions locate CurrentFocus with FindIndex
 * and step one cell, and every assignment to CurrentFocus issues a FocusOn impulse naming the new
 * tile. Submit issues ActiveOn for the focused tile and drops the library's own active state,
 * while Cancel hides the library and hands ActiveOn to the main menu found during Construct.
 */
using System;
using System.Collections.Generic;

namespace V
{
public class Library : SceneObject
{
	/// <summary>
	/// Impulse types used to ask the library to show or hide; MainMenu reacts to ShowLibrary by
	/// dropping its own active state.
	/// </summary>
	public static ImpulseType ShowLibrary = new ImpulseType();
	public static ImpulseType HideLibrary = new ImpulseType();
	protected App currentFocus;
	protected MainMenu _mainMenu;
	private Impulse visibleOnImpulse = new Impulse(ImpulseType.Show);
	private Impulse visibleOffImpulse = new Impulse(ImpulseType.Hide);
	private Impulse hideLibraryImpulse = new Impulse(HideLibrary);
	private Impulse showLibraryImpulse = new Impulse(ShowLibrary);
	private Impulse submitImpulse = new Impulse(ImpulseType.Submit);
	/// <summary>
	/// Tiles indexed [row][column] with three per row, so SetBookmark's index / 3 and index % 3 and
	/// FindIndex's row and column all address this list.
	/// </summary>
	private List<List<App>> appRows = new List<List<App>>();

	public Library(GameObject g):base(g){}

	private Impulse focusOnImpulse = new Impulse(ImpulseType.FocusOn);
	public App CurrentFocus
	{
		get 
		{ 
			return currentFocus;
		}
		// Every set issues FocusOn with the new value, so a move the grid cannot make must skip
		// the assignment rather than reassign the current tile.
		set
		{
			currentFocus = value;
			focusOnImpulse.Issue(new ImpulseDetails(){Focus=currentFocus});
		}
	}

	private Impulse activeOnImpulse = new Impulse(ImpulseType.ActiveOn);
	private Impulse activeOffImpulse = new Impulse(ImpulseType.ActiveOff);

	protected override void Init()
	{

		// Register State
		var visibleState = new AnimatedState();
		visibleState.Becoming = new TemporalTransition{duration=0.2f, Modifiers = new List<Modifier>()};
		visibleState.Ceasing = new TemporalTransition{duration=0.2f, Modifiers = new List<Modifier>()};
		var activeState = new AnimatedState();
		activeState.Becoming = new TemporalTransition{duration=0.2f, Modifiers=new List<Modifier>()};
		activeState.Ceasing = new TemporalTransition{duration=0.2f, Modifiers = new List<Modifier>()};

		// Register Reactions
		// Local
		// Input
		var directionalUp = new Reaction{ ImpulseType = ImpulseType.DirectionalUp, Condition = (details)=>activeState.IsOn(), 
			Action = (impulse, details)=>{
				int r;
				int c;
				// FindIndex fails when CurrentFocus is not in the grid, and the move is then
				// skipped; from [2][1] focus goes to [1][1], and from row 0 nothing happens.
				if(FindIndex(CurrentFocus, out r, out c))
				{
					if(r>0)
						CurrentFocus = appRows[r-1][c];
				}
			}
		};

		// Left stays within the current row: from column 0 nothing happens, and from [1][2] focus
		// moves to [1][1].
		var directionalLeft = new Reaction{ ImpulseType = ImpulseType.DirectionalLeft, Condition = (details)=>activeState.IsOn(), 
			Action = (impulse, details)=>{
				int r;
				int c;
				if(FindIndex(CurrentFocus, out r, out c))
				{
					if(c>0)
						CurrentFocus = appRows[r][c-1];
				}
			}
		};

		// Unlike the other directions, right also requires a non-null focus; the step stops at
		// Count - 1, which is 2 for the three-tile rows Construct builds.
		var directionalRight = new Reaction{ ImpulseType = ImpulseType.DirectionalRight, Condition = (details)=>activeState.IsOn() && CurrentFocus!=null, 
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

		var directionalDown = new Reaction{ ImpulseType = ImpulseType.DirectionalDown, Condition = (details)=>activeState.IsOn(), 
			Action = (impulse, details)=>{
				int r;
				int c;
				if(FindIndex(CurrentFocus, out r, out c))
				{
					// Down is bounded by the fixed 3 rather than by appRows.Count, so focus
					// reaches row 3 at most; from [0][2] it goes to [1][2].
					if(r<3)
						CurrentFocus = appRows[r+1][c];
				}
			}
		};

		// Outer

		Reaction showLibrary = new Reaction{ ImpulseType = ShowLibrary, Condition = (details)=>visibleState.IsOff(), 
			Action = (impulse, details)=>{
				visibleState.Become();
			}
		};

		// Local 
		Reaction activeOn = new Reaction{ImpulseType = ImpulseType.ActiveOn, 
			Condition=(details)=>details.Active==this, 
			Action=(impulse, details)=>{
				activeState.Become();
			}
		};

		// When the active state reaches BEING, ActiveOff is issued for the focused tile and its
		// FocusOn is repeated, so a tile activated by Submit is addressed again when the library
		// regains input; with no focus, nothing is issued.
		var onBecomingActive = new Reaction{ 
			ImpulseType = ImpulseType.StateChange, 
			Condition = (details)=>details.State==activeState && details.ToState==State.StatusType.BEING,
			Action = (impulse, details)=>{
				if(CurrentFocus != null)
				{
					activeOffImpulse.Issue(new ImpulseDetails(){Active=CurrentFocus});
					focusOnImpulse.Issue(new ImpulseDetails{Focus = CurrentFocus});
				}
			}
		};

		// Only tiles with a non-empty url get a Show impulse, so empty bookmark slots are left
		// out; [0][0] takes focus only when none is set, which keeps an earlier focus across hide
		// and show.
		var onBecomingVisible = new Reaction{ 
			ImpulseType = ImpulseType.StateChange, 
			Condition = (details)=> details.State==visibleState && details.ToState==State.StatusType.BEING,
			Action = (impulse, details)=>
			{
				foreach(var r in appRows)
					foreach(var c in r)
					{
						if(c.url != null && c.url.Length>0)
							visibleOnImpulse.Issue(new ImpulseDetails{Visible = c});
					}

				if(CurrentFocus == null)
					CurrentFocus = appRows[0][0];
			}
		};
			
		var onNonbecomingVisible = new Reaction{ 
			ImpulseType = ImpulseType.StateChange, 
			Condition = (details)=> details.State==visibleState && details.ToState==State.StatusType.NONBEING,
			Action = (impulse, details)=>
			{
				// Losing visibility drops the active state first, then issues Hide for the same
				// url-bearing tiles that were shown.
				activeState.Cease();
				foreach(var r in appRows)
					foreach(var c in r)
						if(c.url != null && c.url.Length>0)
							visibleOffImpulse.Issue(new ImpulseDetails{Visible = c});
			}
		};
		// Active is ceased before visible, the same order used for MainMenu.HideMainMenu below.
		Reaction hideLibrary = new Reaction { ImpulseType = HideLibrary,
			Condition = (details)=>visibleState.IsOn(),
			Action = (impulse, details)=>{
				activeState.Cease();
				visibleState.Cease();
			}
		};


		// Submit needs the library active, a focus, and that focus's FOCUS state at exactly BEING.
		var submit = new Reaction { ImpulseType = ImpulseType.Submit, Condition = 
			(details)=>{return activeState.Status==State.StatusType.BEING && CurrentFocus!=null && CurrentFocus.GetState(SceneObject.StateType.FOCUS).Status==State.StatusType.BEING;}, 
			Action = (impulse, details)=>{
				// A tile that is already active is left alone. Otherwise it gets ActiveOn and the
				// library ceases its active state, so the directional reactions, which all require
				// the active state on, stop moving library focus.
				if(CurrentFocus.GetState(SceneObject.StateType.ACTIVE).IsOff())
				{
					activeOnImpulse.Issue(new ImpulseDetails{Active = CurrentFocus});
					activeState.Cease();
				}
			}
		};

		var enter = new Reaction { ImpulseType = ImpulseType.Enter,
			Condition = (details)=>activeState.IsOn() && CurrentFocus!=null,
			Action = (impulse, details)=>{
				// Enter is re-issued as Submit, which then applies its own stricter condition.
				submitImpulse.Issue();
			}
		};

		var cancel = new Reaction { ImpulseType = ImpulseType.Cancel,
			Condition=(details)=>activeState.Status==State.StatusType.BEING,
			Action = (impulse, details)=>{
				// Hiding first and then issuing ActiveOn for _mainMenu returns input to the menu.
				// _mainMenu is only assigned inside Construct's row loop, so it stays null when no
				// Row (0) child exists.
				hideLibraryImpulse.Issue();
				activeOnImpulse.Issue(new ImpulseDetails{Active=_mainMenu});
			}
		};

		// Hiding the main menu also hides the library whenever the library is visible.
		var hideMainMenu = new Reaction{ ImpulseType = MainMenu.HideMainMenu,
			Condition=(details)=>visibleState.IsOn(),
			Action=(impulse, details)=>{
				activeState.Cease();
				visibleState.Cease();
			}
		};

		AddState(SceneObject.StateType.VISIBLE, visibleState);
		AddState(SceneObject.StateType.ACTIVE, activeState);
	}

	/// <summary>
	/// Linear row-major search by reference that returns the first match with its indices, or false
	/// with both indices at -1 when the app is absent.
	/// </summary>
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

	protected override void Construct()
	{
		// Rows are read as Row (0), Row (1) and so on until the first missing name, so numbering
		// must be continuous, and a gap ends the grid there.
		for(int i=0;;i++)
		{
			var row = FindChild("Row (" + i + ")");
			if(row==null)
				break;
			appRows.Add(new List<App>());
			for(int j = 0; j<3; j++)
			{
				// Each row needs children App (0) to App (2) somewhere below it, because FindChild
				// searches the row's whole subtree.
				var app = FindChild(row, "App (" + j + ")");
				appRows[i].Add(app.GetComponentInChildren<App>());
			}
			_mainMenu = GameObject.FindObjectOfType<MainMenu>();
		}
	}

	public void SetBookmark(int index, string url, string title, string iconName)
	{
		// The flat index maps row-major onto three columns, so index 7 gives row 2, column 1; an
		// index past the grid fails at the list lookup.
		int r = index / 3;
		int c = index % 3;
		var app = appRows[r][c];
		app.SetURL(url);
		app.SetTitle(title);
		app.SetIcon(iconName);
	}
}
}
