/*
 * Drives an on-screen keyboard made of a grid of keys plus five extra keys reached from the grid's
 * edges. Construct gathers the rows and extra keys from the scene. Init builds reactions that tie
 * the keyboard's active, visible and enabled states to impulses from the web pane, main menu,
 * input bar and directional input. Changes in those states fan out as Show, Hide, EnableOn and
 * EnableOff impulses to every key. Directional impulses move one focused key through the grid.
 * Every focus change passes through the CurrentFocus setter, which issues FocusOff and FocusOn and
 * remembers the previous key for upward moves.
 */
using System;
using System.Collections.Generic;

namespace V
{
    public class Keyboard : SceneObject
    {
        /* First is other piece looking at this and asking if that object is "me" (the keyboard)
        If it is, and it is a show impulse... show the keyboard */

        public static ImpulseType TextFocusMoved = new ImpulseType();
        
        //  STATE //

        // first create state objects that indicate whether the keyboard is showing or hiding
        private AnimatedState activeState;
        /// <summary>
        /// Its changes make the keyboard issue Show or Hide to every key. Each time it leaves
        /// NONBEING, the grid icons are also reset through ToLowercase.
        /// </summary>
        private AnimatedState visibleState;
        /// <summary>
        /// Becoming or ceasing this state issues EnableOn or EnableOff to every grid key and extra
        /// key.
        /// </summary>
        private AnimatedState enabledState;

        /// <summary>
        /// State Reactions
        /// </summary>
        private Reaction activeOnReaction;
        private Reaction activeOffReaction;

        private Reaction visibleOnReaction;
        private Reaction visibleOffReaction;

        /// <summary>
        /// All four directional reactions need activeState to be on, and each one moves
        /// CurrentFocus.
        /// </summary>
        private Reaction navigationLeftReaction;
        private Reaction navigationRightReaction;
        private Reaction navigationUpReaction;
        private Reaction navigationDownReaction;

        /// <summary>
        /// Keys
        /// </summary>
        public enum KeyboardMode
        {
            DEFAULT = 0,
            SHIFTED = 1,
            ALTERNATIVE = 2
        }

        /* for enumeration */
        protected KeyboardMode mode = KeyboardMode.SHIFTED;
        
        /// <summary>
        /// One inner list per KeyboardRow found in Construct, indexed as [row][column]. Navigation
        /// hard-codes row 1 columns 0 and 9 and row 2 columns 0, 2 and 9, so it relies on at least
        /// three rows, with rows 1 and 2 holding ten or more keys.
        /// </summary>
        private List<List<Key>> keyRows = new List<List<Key>>();

        /// <summary>
        /// Key that gets focus when the keyboard turns active with nothing focused. Construct sets
        /// it to the first key of the first row.
        /// </summary>
        public Key DefaultKey;
        /// <summary>
        /// The five extra keys, found by scene name in Construct. For navigation, LeftMost and
        /// RightMost sit beside row 1 and the three Lower keys sit below row 2.
        /// </summary>
        private Key LeftMost;
        private Key RightMost;
        private Key LowerLeft;
        private Key LowerRight;
        private Key LowerMiddle;

        /// <summary>
        /// Key focused before the last CurrentFocus assignment, possibly null. Up navigation from a
        /// lower key uses it to return to the column focus came from.
        /// </summary>
        protected Key previousFocus;
        protected Key currentFocus;

        /// <summary>
        /// Setting a mode toggles rather than assigns. SHIFTED flips between SHIFTED and DEFAULT.
        /// ALTERNATIVE is entered from either other mode, and setting it again returns to SHIFTED.
        /// Setting DEFAULT is ignored. Each change rewrites the icon of every grid key, while the
        /// extra keys keep theirs. Example: from DEFAULT, setting SHIFTED twice ends in DEFAULT
        /// with default icons.
        /// </summary>
        public KeyboardMode Mode
        {
            get => mode;
            set
            {
                if (value == KeyboardMode.SHIFTED && mode == KeyboardMode.DEFAULT)
                {
                    mode = KeyboardMode.SHIFTED;

                    foreach (List<Key> keyRow in keyRows)
                    {
                        foreach (Key key in keyRow)
                        {
                            key.character.Icon = key.shiftedIconName;
                        }
                    }
                }
                else if (value == KeyboardMode.SHIFTED && mode == KeyboardMode.SHIFTED)
                {
                    mode = KeyboardMode.DEFAULT;

                    foreach (List<Key> keyRow in keyRows)
                    {
                        foreach (Key key in keyRow)
                        {
                            key.character.Icon = key.defaultIconName;
                        }
                    }
                }
                else if(value == KeyboardMode.ALTERNATIVE && (mode == KeyboardMode.SHIFTED || mode == KeyboardMode.DEFAULT))
                {
                    mode = KeyboardMode.ALTERNATIVE;

                    foreach (List<Key> keyRow in keyRows)
                    {
                        foreach (Key key in keyRow)
                        {
                            key.character.Icon = key.altIconName;
                        }
                    }
                }
                else if (value == KeyboardMode.ALTERNATIVE && mode == KeyboardMode.ALTERNATIVE)
                {
                    // Leaving ALTERNATIVE lands in SHIFTED mode with the shifted icons.
                    mode = KeyboardMode.SHIFTED;

                    foreach (List<Key> keyRow in keyRows)
                    {
                        foreach (Key key in keyRow)
                        {
                            key.character.Icon = key.shiftedIconName;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forces SHIFTED mode and shifted icons on every grid key, whatever the current mode.
        /// Unlike the Mode setter it does not toggle, so calling it twice gives the same result.
        /// </summary>
        protected void ToLowercase()
        {
            mode = KeyboardMode.SHIFTED;

            foreach (List<Key> keyRow in keyRows)
            {
                foreach (Key key in keyRow)
                {
                    key.character.Icon = key.shiftedIconName;
                }
            }
        }

        /// <summary>
        /// Every focus move goes through this setter, so the old key always gets FocusOff before
        /// the new one gets FocusOn.
        /// </summary>
        public Key CurrentFocus
        {
            set
            {
                // When nothing was focused, no FocusOff is issued.
                if (currentFocus != null)
                {
                    focusOffImpulse.Issue(new ImpulseDetails { Focus = currentFocus });
                }

                // Saved before overwriting so up navigation can tell where focus came from.
                // Assigning the same key again makes previousFocus equal the current key.
                previousFocus = currentFocus;
                currentFocus = value;

                // FocusOn is issued even when value is null, carrying a null Focus. currentFocus
                // is already updated at this point, so anotherKeyIsOnReaction sees this key as its
                // own and does not clear it.
                focusOnImpulse.Issue(new ImpulseDetails { Focus = currentFocus });
            }
            get => currentFocus;
        }

        /// <summary>
        /// Each impulse object is reused for every issue; the details passed each time pick the
        /// target.
        /// </summary>
        private Impulse focusOnImpulse = new Impulse(ImpulseType.FocusOn);
        private Impulse focusOffImpulse = new Impulse(ImpulseType.FocusOff);
        private Impulse activeOnImpulse = new Impulse(ImpulseType.ActiveOn);
        private Impulse activeOffImpulse = new Impulse(ImpulseType.ActiveOff);
        private Impulse visibleImpulse = new Impulse(ImpulseType.Show);
        private Impulse invisibleImpulse = new Impulse(ImpulseType.Hide);
        private Impulse enableOnImpulse = new Impulse(ImpulseType.EnableOn);
        private Impulse enableOffImpulse = new Impulse(ImpulseType.EnableOff);

        public Keyboard(GameObject g) : base(g)
        {

        }

        /// <summary>
        /// Builds the keyboard's states and reactions and registers the four states at the end. The
        /// condition and action lambdas read keyRows, specialKeys, inputBar and webPane only when
        /// they run, so Construct must have filled these fields before any matching impulse
        /// arrives.
        /// </summary>
        protected override void Init()
        {
            activeState = new AnimatedState();
            visibleState = new AnimatedState();
            enabledState = new AnimatedState();

            // Created only to be registered under DRAG; no reaction in this class changes it.
            AnimatedState dragState = new AnimatedState();

            /* WebPane reactions */
            Reaction webBrowserShowReaction = new Reaction
            {
                ImpulseType = WebPane.ShowBrowser,
                Action = (Impulse impulse, ImpulseDetails details) =>
                {
                    // Showing the browser shows the keyboard and hiding it hides the keyboard.
                    // Pinning the web view on hides the keyboard, and pinning it off shows it
                    // again.
                    visibleState.Become();
                }
            };

            Reaction webBrowserHideReaction = new Reaction
            {
                ImpulseType = WebPane.HideBrowser,
                Action = (Impulse impulse, ImpulseDetails details) =>
                {
                    visibleState.Cease();
                }
            };

            Reaction webPinOffReaction = new Reaction
            {
                ImpulseType = WebPane.WebPinOff,
                Action = (Impulse impulse, ImpulseDetails details) =>
                {
                    visibleState.Become();
                }
            };
            Reaction webPinOnReaction = new Reaction
            {
                ImpulseType = WebPane.WebPinOn,
                Action = (Impulse impulse, ImpulseDetails details) =>
                {
                    visibleState.Cease();
                }
            };

            /* Visiblility reactions */
            visibleOnReaction = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (ImpulseDetails details) =>
                {
                    // Matches only this keyboard's own visibleState reaching BEING. The action
                    // then issues Show for every grid key and then every extra key.
                    return (details.State == visibleState && details.ToState == State.StatusType.BEING);
                },
                Action = (Impulse impulse, ImpulseDetails details) =>
                {
                    foreach (List<Key> keyRow in keyRows)
                    {
                        foreach (Key key in keyRow)
                        {
                            visibleImpulse.Issue(new ImpulseDetails { Visible = key });
                        }
                    }

                    // The extra keys are held outside keyRows, so they need their own pass.
                    foreach(Key key in specialKeys)
                    {
                        visibleImpulse.Issue(new ImpulseDetails { Visible = key });
                    }
                }
            };

            visibleOffReaction = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (ImpulseDetails details) =>
                {
                    // Mirror of the show reaction for NONBEING, issuing Hide to each key.
                    return (details.State == visibleState && details.ToState == State.StatusType.NONBEING);
                },
                Action = (Impulse impulse, ImpulseDetails details) =>
                {
                    foreach (List<Key> keyRow in keyRows)
                    {
                        foreach (Key key in keyRow)
                        {
                            invisibleImpulse.Issue(new ImpulseDetails { Visible = key });
                        }
                    }

                    foreach(Key key in specialKeys)
                    {
                        invisibleImpulse.Issue(new ImpulseDetails { Visible = key });
                    }
                }
            };
            
            activeOnReaction = new Reaction
            {
                ImpulseType = ImpulseType.ActiveOn,
                Condition = (ImpulseDetails details) =>
                {
                    // Only ActiveOn aimed at this keyboard changes activeState; ActiveOn impulses
                    // for other objects are ignored.
                    return (details.Active == this);
                },
                Action = (Impulse impulse, ImpulseDetails details) =>
                {
                    activeState.Become();
                }
            };

            activeOffReaction = new Reaction
            {
                ImpulseType = ImpulseType.ActiveOff,
                Condition = (ImpulseDetails details) =>
                {
                    return (details.Active == this);
                },
                Action = (Impulse impulse, ImpulseDetails details) =>
                {
                    activeState.Cease();
                }
            };

            /* Enable reactions */
            Reaction enableOnReaction = new Reaction
            {
                ImpulseType = ImpulseType.EnableOn,
                Condition = (details) =>
                {
                    // Only EnableOn or EnableOff aimed at this keyboard changes enabledState. The
                    // fan-out to the keys happens later, in the enabledState change reactions.
                    return (details.Enable == this);
                },
                Action = (impulse, details) =>
                {
                    enabledState.Become();
                }
            };

            Reaction enableOffReaction = new Reaction
            {
                ImpulseType = ImpulseType.EnableOff,
                Condition = (details) =>
                {
                    return (details.Enable == this);
                },
                Action = (impulse, details) =>
                {
                    enabledState.Cease();
                }
            };

            /* UserKeyboard reactions */
            navigationLeftReaction = new Reaction
            {
                ImpulseType = ImpulseType.DirectionalLeft,
                Condition = (details) =>
                {
                    // The four edge cases below are tested before the grid lookup, because the
                    // extra keys are not in keyRows and FindIndex would not find them.
                    return (activeState.IsOn());
                },
                Action = (impulse, details) =>
                {
                    // Example: focus at row 1 column 0 moves off the grid to LeftMost. From
                    // RightMost, focus returns to row 1 column 9.
                    if (CurrentFocus == keyRows[1][0])
                    {
                        CurrentFocus = LeftMost;
                    }
                    else if (CurrentFocus == RightMost)
                    {
                        CurrentFocus = keyRows[1][9];
                    }
                    else if (CurrentFocus == LowerRight)
                    {
                        CurrentFocus = LowerMiddle;
                    }
                    else if (CurrentFocus == LowerMiddle)
                    {
                        CurrentFocus = LowerLeft;
                    }
                    else if (FindIndex(CurrentFocus, out int rowIndex, out int columnIndex))
                    {
                        if (columnIndex > 0)
                        {
                            CurrentFocus = keyRows[rowIndex][columnIndex - 1];
                        }
                    }
                        
                }
            };

            navigationRightReaction = new Reaction
            {
                ImpulseType = ImpulseType.DirectionalRight,
                Condition = (details) =>
                {
                    // Unlike the other three directions, moving right also requires a focused key.
                    return (activeState.IsOn() && CurrentFocus != null);
                },
                Action = (impulse, details) => 
                {
                    if (CurrentFocus == keyRows[1][9])
                    {
                        CurrentFocus = RightMost;
                    }
                    else if (CurrentFocus == LeftMost)
                    {
                        CurrentFocus = keyRows[1][0];
                    }
                    else if (CurrentFocus == LowerLeft)
                    {
                        CurrentFocus = LowerMiddle;
                    }
                    else if (CurrentFocus == LowerMiddle)
                    {
                        CurrentFocus = LowerRight;
                    }
                    else if (FindIndex(CurrentFocus, out int rowIndex, out int columnIndex))
                    { 
                        // Focus stops at the last key of the row. Row 1 column 9 never reaches
                        // this check, because the first test sends it to RightMost.
                        if (columnIndex < keyRows[rowIndex].Count - 1)
                        {
                            CurrentFocus = keyRows[rowIndex][columnIndex + 1];
                        }
                    }
                    
                }
            };

            navigationDownReaction = new Reaction
            {
                ImpulseType = ImpulseType.DirectionalDown,
                Condition = (details) =>
                {
                    return (activeState.IsOn());
                },
                Action = (impulse, details) =>
                {
                    // Moving down keeps the column index, so the row below must have a key at that
                    // column. From the last row, which the branches below expect to be row 2,
                    // focus drops to a lower key by column: 0 to 1 go to LowerLeft, 2 to 7 to
                    // LowerMiddle, 8 and up to LowerRight. Example: row 2 column 5 goes to
                    // LowerMiddle.
                    if (FindIndex(CurrentFocus, out int rowIndex, out int columnIndex))
                    {
                        if (rowIndex < keyRows.Count - 1)
                        {
                            CurrentFocus = keyRows[rowIndex + 1][columnIndex];
                        }
                        else if (rowIndex == 2 && columnIndex < 2)
                        {
                            CurrentFocus = LowerLeft;
                        }
                        else if (rowIndex == 2 && columnIndex > 1 && columnIndex < 8)
                        {
                            CurrentFocus = LowerMiddle;
                        }
                        else if (rowIndex == 2 && columnIndex > 7)
                        {
                            CurrentFocus = LowerRight;
                        }
                    }
                }
            };

            navigationUpReaction = new Reaction
            {
                ImpulseType = ImpulseType.DirectionalUp,
                Condition = (details) =>
                {
                    return (activeState.IsOn());
                },
                Action = (impulse, details) =>
                {
                    // First a plain grid move up in the same column. On row 0, or on a key outside
                    // the grid, nothing happens here.
                    if (FindIndex(CurrentFocus, out int rowIndex, out int columnIndex))
                    {
                        if (rowIndex > 0)
                        {
                            CurrentFocus = keyRows[rowIndex - 1][columnIndex];
                        }
                    }
                    
                    /* special cases */
                    if (CurrentFocus == LowerLeft)
                    {
                        // Example: moving down from row 2 column 1 lands on LowerLeft with
                        // previousFocus at column 1. Moving up then returns to row 2 column 1,
                        // since columns 0 to 2 qualify here.
                        if(FindIndex(previousFocus, out rowIndex, out columnIndex))
                        {
                            /* any letter or symbol at the first three keys in the third row */
                            if(rowIndex == 2 && columnIndex < 3)
                            {
                                CurrentFocus = keyRows[rowIndex][columnIndex];
                            }
                        }
                        else
                        {
                            CurrentFocus = keyRows[2][0]; //default
                        }

                    }
                    else if (CurrentFocus == LowerMiddle)
                    {
                        if (FindIndex(previousFocus, out rowIndex, out columnIndex))
                        {
                            if (rowIndex == 2 && columnIndex > 1 && columnIndex < 8)
                            {
                                CurrentFocus = keyRows[rowIndex][columnIndex];
                            }
                        }
                        else
                        {
                            // Example: moving right from LowerLeft to LowerMiddle leaves
                            // previousFocus outside the grid, so moving up goes to row 2 column 2.
                            CurrentFocus = keyRows[2][2];
                        }
                    }
                    else if (CurrentFocus == LowerRight)
                    {
                        if (FindIndex(previousFocus, out rowIndex, out columnIndex))
                        {
                            if (rowIndex == 2 && columnIndex > 7)
                            {
                                CurrentFocus = keyRows[rowIndex][columnIndex];
                            }
                        }
                        else
                        {
                            CurrentFocus = keyRows[2][9];
                        }
                    }
                }
            };

            Reaction barOnReaction = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (details) =>
                {
                    // When the input bar's ACTIVE state reaches BEING, the keyboard becomes
                    // active. The bar's state is looked up each time the condition runs.
                    return (details.State == inputBar.GetState(SceneObject.StateType.ACTIVE) &&
                    details.ToState == State.StatusType.BEING);
                },
                Action = (impulse, details) =>
                {
                    activeState.Become();
                }
            };

            /* Enable reactions */
            Reaction webPaneEnabledReaction = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (details) =>
                {
                    // The web pane becoming enabled enables the keyboard, which in turn enables
                    // every key through the reaction below.
                    return (details.State == webPane.GetState(SceneObject.StateType.ENABLE) &&
                        details.ToState == State.StatusType.BEING);
                },
                Action = (impulse, details) =>
                {
                    enabledState.Become();
                }
            };


            Reaction enableTheKeysReaction = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (ImpulseDetails details) =>
                {
                    // Fans the keyboard's own enabledState out to each grid key and extra key, so
                    // enabling by any route reaches all keys.
                    return (details.State == enabledState &&
                        details.ToState == State.StatusType.BEING);
                },
                Action = (Impulse impulse, ImpulseDetails details) =>
                {
                    foreach (List<Key> keyRow in keyRows)
                    {
                        foreach(Key key in keyRow)
                        {
                            enableOnImpulse.Issue(new ImpulseDetails { Enable = key } );
                        }
                    }

                    foreach (Key key in specialKeys)
                    {
                        enableOnImpulse.Issue(new ImpulseDetails { Enable = key });
                    }
                }
            };

            Reaction disableTheKeysReaction = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (details) =>
                {
                    // Mirror for NONBEING, issuing EnableOff to each key.
                    return (details.State == enabledState &&
                        details.ToState == State.StatusType.NONBEING);
                },
                Action = (impulse, details) =>
                {
                    foreach (List<Key> keyRow in keyRows)
                    {
                        foreach (Key key in keyRow)
                        {
                            enableOffImpulse.Issue(new ImpulseDetails { Enable = key });
                        }
                    }

                    foreach (Key key in specialKeys)
                    {
                        enableOffImpulse.Issue(new ImpulseDetails { Enable = key });
                    }
                }
            };

            Reaction submitReaction = new Reaction
            {
                ImpulseType = ImpulseType.Submit,
                Condition = (details) =>
                {
                    // A submit counts only while the keyboard is active and its focused key's
                    // FOCUS state has reached BEING.
                    return (activeState.IsOn() && CurrentFocus != null && CurrentFocus.GetState(SceneObject.StateType.FOCUS).Status == State.StatusType.BEING);
                },
                Action = (impulse, details) =>
                {
                    // Pressing a key is issued as ActiveOn aimed at that key, and only when the
                    // key's ACTIVE state reports off.
                    if (CurrentFocus.GetState(SceneObject.StateType.ACTIVE).IsOff())
                    {
                        activeOnImpulse.Issue(new ImpulseDetails { Active = CurrentFocus });
                    }
                }
            };

            /* MainMenu show/hide */
            Reaction hideMainMenuReaction = new Reaction
            {
                ImpulseType = MainMenu.HideMainMenu,
                Condition = (details) => 
                {
                    // Hiding the main menu hides the keyboard, but only if it is visible.
                    return (visibleState.IsOn());
                },
                Action = (impulse, details) =>
                {
                    visibleState.Cease();
                }
            };

            Reaction showMainMenuReaction = new Reaction
            {
                ImpulseType = MainMenu.ShowMainMenu,
                Condition = (details) => 
                {
                    // Showing the main menu brings the keyboard back only when the web pane is
                    // visible and the keyboard is hidden.
                    return (webPane.GetState(SceneObject.StateType.VISIBLE).IsOn() && visibleState.IsOff());
                },
                Action = (impulse, details) =>
                {
                    visibleState.Become();
                }
            };

            /* Visibility reactions */
            Reaction becomeVisibleReaction = new Reaction
            {
                ImpulseType = ImpulseType.Show,
                Condition = (ImpulseDetails details) =>
                {
                    // Show and Hide aimed at this keyboard drive its own visibleState, which then
                    // fans out to the keys through the reactions above.
                    return (details.Visible == this);
                },
                Action = (Impulse impulse, ImpulseDetails details) =>
                {
                    visibleState.Become();
                }
            };

            Reaction becomeInvisibleReaction = new Reaction
            {
                ImpulseType = ImpulseType.Hide,
                Condition = (ImpulseDetails details) =>
                {
                    return (details.Visible == this);
                },
                Action = (Impulse impulse, ImpulseDetails details) =>
                {
                    visibleState.Cease();
                }
            };

            /* Keyboard Focus reactions */
            /* if you turn the keyboard on, the default it becomes the focus */
            Reaction activeOnFocusReaction = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (details) =>
                {
                    // Fires as activeState leaves NONBEING, at the start of activation rather than
                    // when it reaches BEING.
                    return (details.State == activeState && details.FromState == State.StatusType.NONBEING);
                },
                Action = (impulse, details) =>
                {
                    enabledState.Become(); //Keyboard is in an enabled and ready state; wait for MainMenu to pull us out of it
                    if(CurrentFocus == null)
                    {
                        // An existing focus is kept, so reactivating does not jump back to the
                        // first key.
                        CurrentFocus = DefaultKey;
                    }
                }
            };

            Reaction anotherKeyIsOnReaction = new Reaction
            {
                ImpulseType = ImpulseType.FocusOn,
                Condition = (details) =>
                {
                    // Any FocusOn for a different key, or with a null Focus, drops this keyboard's
                    // focus. The FocusOn issued by that clearing runs with CurrentFocus null, so
                    // it does not retrigger this reaction.
                    return (CurrentFocus != null && details.Focus != CurrentFocus);
                },
                Action = (impulse, details) =>
                {
                    CurrentFocus = null;
                }
            };

            Reaction activeOffFocusReaction = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (details) => 
                {
                    // Leaving BEING clears focus, so the next activation starts again from
                    // DefaultKey.
                    return (details.State == activeState && details.FromState == State.StatusType.BEING);
                },
                Action = (impulse, details) =>
                {

                    CurrentFocus = null; /* not currently focusing */
                }
            };

            Reaction keyboardInputReaction = new Reaction
            {
                ImpulseType = UserKeyboard.KeyboardInput,
                Condition = (ImpulseDetails details) =>
                {
                    // Physical keyboard input moves focus only while the keyboard is visible and
                    // active and the input bar is active.
                    return (visibleState.IsOn() && activeState.IsOn() && inputBar.GetState(SceneObject.StateType.ACTIVE).IsOn());
                },
                Action = (impulse, details) =>
                {
                    CurrentFocus = RightMost; //default to this all the time, since it's the only key that always exists
                }
            };

            Reaction firstUseReaction = new Reaction
            {
                ImpulseType = ImpulseType.StateChange,
                Condition = (details) =>
                {
                    // Each time visibleState leaves NONBEING, the grid returns to SHIFTED mode
                    // with shifted icons, whatever mode was last used.
                    return (details.State == visibleState && details.FromState == State.StatusType.NONBEING);
                },
                Action = (impulse, details) =>
                {
                    ToLowercase();
                }
            };

            // Other objects find these states under the given keys, just as this class reads the
            // ACTIVE state of inputBar and the ENABLE and VISIBLE states of webPane.
            AddState(SceneObject.StateType.ACTIVE, activeState);
            AddState(SceneObject.StateType.VISIBLE, visibleState);
            AddState(SceneObject.StateType.ENABLE, enabledState);
            AddState(SceneObject.StateType.DRAG, dragState);
        }

        #region Key Utilities
        /* utility functions */
        protected bool FindIndex(Key key, out int rowIndex, out int columnIndex)
        {
            // Linear scan in row order, then column order, returning the first match. On a miss
            // both indexes are -1 and the result is false, which callers treat as a key outside
            // the grid.
            for (int i = 0; i < keyRows.Count; i++)
            {
                for (int j = 0; j < keyRows[i].Count; j++)
                {
                    if(keyRows[i][j] == key)
                    {
                        rowIndex = i;
                        columnIndex = j;
                        return true;
                    }
                }
            }

            rowIndex = -1;
            columnIndex = -1;
            return false;
        }

        /// <summary>
        /// Maps an angle in degrees into a signed range and flips its sign; angles above 180 are
        /// first shifted to their negative equivalent. Example: 270 becomes -90, then 90; 90
        /// becomes -90. For inputs from 0 to 360 the result runs from -180 up to just below 180.
        /// </summary>
        protected float ComputeRotation(float targetRotation)
        {
            float r = targetRotation;
            if(targetRotation > 180.0f)
            {
                r = -(360.0f - targetRotation);
            }

            r = r * -1.0f;
            return r;
        }
        #endregion

        /// <summary>
        /// The five extra keys, filled in Construct. The show, hide, enable and disable fan-outs
        /// walk this list after the grid.
        /// </summary>
        private List<Key> specialKeys = new List<Key>();

        protected override void Construct()
        {
            // Rows come in the order GetComponentsInChildren returns them, and that order becomes
            // the row index used by navigation.
            KeyboardRow[] keyboardRows = GetComponentsInChildren<KeyboardRow>();
            if(keyboardRows != null)
            {
                // Relies on scene objects with exactly these names, each holding a Key in itself
                // or a child.
                LeftMost = GameObject.Find("Key (-1)").GetComponentInChildren<Key>();
                RightMost = GameObject.Find("Key (10)").GetComponentInChildren<Key>();
                LowerLeft = GameObject.Find("Key (Left)").GetComponentInChildren<Key>();
                LowerRight = GameObject.Find("Key (Right)").GetComponentInChildren<Key>();
                LowerMiddle = GameObject.Find("Key (Middle)").GetComponentInChildren<Key>();

                specialKeys.Add(LeftMost);
                specialKeys.Add(RightMost);
                specialKeys.Add(LowerLeft);
                specialKeys.Add(LowerRight);
                specialKeys.Add(LowerMiddle);
                
                for (int i = 0; i < keyboardRows.Length; i++)
                {
                    List<Key> row = new List<Key>();
                    keyRows.Add(row);

                    // The order of keys within a row becomes the column index.
                    Key[] keys = keyboardRows[i].GetComponentsInChildren<Key>();
                    for (int j = 0; j < keys.Length; j++)
                    {
                        row.Add(keys[j]);
                    }
                }
            }

            // Set outside the null check, so it needs at least one row holding a key.
            DefaultKey = keyRows[0][0];

            // Registers each digit string from "0" to "9" in the shared Key.TextIcons map, with
            // itself as the value. Repeated runs overwrite the same entries.
            for (int i = 0; i < 10; i++)
            {
                Key.TextIcons[i.ToString()] = i.ToString();
            }

            // Found once here and read later by the reaction conditions built in Init.
            inputBar = Object.FindObjectOfType<InputBar>();
            webPane = Object.FindObjectOfType<WebPane>();

            // The three named touch points that IsTouching measures against.
            _touchPoints = new Transform[] { GameObject.Find("KeyboardTouchpoint1").transform, GameObject.Find("KeyboardTouchpoint2").transform, GameObject.Find("KeyboardTouchpoint3").transform };
        }

        /* members */
        private InputBar inputBar;
        private WebPane webPane;
        protected Transform[] _touchPoints;

        /// <summary>
        /// Returns true as soon as any touch point is strictly closer than minTouchDistance to the
        /// hand. Example: with minTouchDistance 0.05, a point 0.049 away counts and one exactly
        /// 0.05 away does not.
        /// </summary>
        public bool IsTouching(Vector3 handPosition, float minTouchDistance)
        {
            foreach(Transform point in _touchPoints)
            {
                if(Vector3.Distance(handPosition, point.position) < minTouchDistance)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
