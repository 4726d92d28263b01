using System;
using System.Linq;
using System.Collections.Generic;
using Eto.Forms;

namespace GarsaNo.Eto
{
	/// <summary>
	/// Maps key sequences, including multi-key chords, to lists of actions and runs them from a
	/// control's key events.
	/// </summary>
	public class KeyRouter : KeysSetter
	{
		private class SequencesDict : Dictionary<KeySeqDesc, KeyActionsList>
		{
			public void AddKeyAction(KeySeqDesc keyDesc, KeyAction action)
			{
				KeyActionsList actions;
				// Creates the list on first use, so a placeholder or action can be added for a
				// sequence that has no entry yet.
				if (!TryGetValue(keyDesc, out actions))
				{
					actions = new KeyActionsList();
					this[keyDesc] = actions;
				}
				actions.Add(action);
				actions.Check();
			}

			/// <summary>
			/// Throws KeyNotFoundException if the sequence was never added; the entry is removed
			/// once its list is empty.
			/// </summary>
			public void RemoveKeyAction(KeySeqDesc keyDesc, KeyAction action)
			{
				KeyActionsList actions = this[keyDesc];
				actions.Remove(action);
				if (actions.IsEmpty())
					Remove(keyDesc);
				else
					actions.Check();
			}


			/// <summary>
			/// Returns the first stored sequence that starts with the base, in dictionary order;
			/// throws if none does.
			/// </summary>
			public KeySeqDesc FindChordFromBase(KeySeqDesc kbase)
			{
				foreach (KeySeqDesc kdesc in Keys)
					if (kdesc.StartsWith(kbase))
						return kdesc;
				throw new KeyRouterException("Can not find a chord based on [" + kbase + "]");
			}

			public void Check()
			{
				foreach (KeyActionsList actions in Values)
					actions.Check();
			}

		}
		private SequencesDict Sequences = new SequencesDict();

		#region Exceptions
		public delegate void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e);

		public event UnhandledExceptionEventHandler UnhandledException;
		#endregion
		
		#region KeySetter Fluent API
		public KeyControlSetter Control
		{
			get
			{
				return new KeyControlSetter(this, new KeySeqDesc());
			}
		}
		public KeyShiftSetter Shift
		{
			get
			{
				return new KeyShiftSetter(this, new KeySeqDesc());
			}
		}
		public KeyModifierSetter Alt
		{
			get
			{
				return new KeyAltSetter(this, new KeySeqDesc());
			}
		}
		#endregion

		#region Chords
		private UITimer ChordTimer = new UITimer();
		private TimeSpan chordTimeout = TimeSpan.FromSeconds(2.0);
		private KeySeqDesc ChordSoFar = new KeySeqDesc();
		#endregion
		public KeyRouter()
		{
			// Keeps the timer interval in step with the default timeout, since the setter below
			// only runs on assignment.
			ChordTimer.Interval = ChordTimeout.TotalSeconds;
			// A chord that is not completed within the timeout is dropped, so the next key starts
			// a new sequence.
			ChordTimer.Elapsed += (s,e) => { ChordTimer.Stop(); ChordSoFar.Clear(); };
		}

		protected void HandleKey(object s, KeyEventArgs e)
		{
			// A key of None is never routed.
			if (e.Key == Keys.None)		// fake keysequence used to indicate a chord
				return;
			KeyActionsList actions;
			KeySeqDesc thisKey;
			// While a chord is in progress, this key is looked up as the next step after the keys
			// pressed so far.
			if (ChordSoFar.IsEmpty())
				thisKey = new KeySeqDesc(e);
			else
				thisKey = new KeySeqDesc(ChordSoFar, e);
			if (Sequences.TryGetValue(thisKey, out actions))
			{
				foreach (KeyAction action in actions)
				{
					// A null entry marks this sequence as a chord prefix: the key is kept and
					// consumed, and no action runs.
					if (action == null)		// placeholder - means out of sequence but valid so far as chords go
					{
						ChordSoFar = new KeySeqDesc(ChordSoFar, e);
						ChordTimer.Stop();
						ChordTimer.Start();
						e.Handled = true;
						return;
					}
					try
					{
						action(s, e);
					}
					catch (Exception ex)
					{
						// With no handler attached, the exception is rethrown and the remaining
						// actions for this key do not run.
						if (UnhandledException != null)
							UnhandledException(this, new UnhandledExceptionEventArgs(ex, false));
						else
							throw;
					}
					// An action that marks the event handled stops the later actions in the list.
					if (e.Handled)
						break;
				}
				// Any complete match ends the chord, whether or not an action handled the key.
				ChordSoFar.Clear();
				return;
			}
			ChordSoFar.Clear();		// This key don't match, so clear any part chord
		}

		#region IKeyGetSet
		public TimeSpan ChordTimeout
		{
			get { return chordTimeout; }
			// The timer takes seconds, e.g. a 1.5 s timeout gives an interval of 1.5.
			set { chordTimeout = value; ChordTimer.Interval = value.TotalSeconds; }
		}
		/// <summary>
		/// Gets [a copy of] the list of actions based on a sequence..
		/// </summary>
		/// <returns>A copy of the list of actions.</returns>
		/// <param name="seq">The sequence.</param>
		public KeyActionsIo this[KeySeqDesc seq]
		{
			get { return Get(seq); }
			set { Set(seq, value); }
		}

		override public KeyActionsIo GetKey(Keys key)
		{
			return Get(new KeySeqDesc(key));
		}

		override public void SetKey(Keys key, KeyActionsIo actions)
		{
			Set(new KeySeqDesc(key), actions);
		}

		/// <summary>
		/// Gets the actions based on a seqence of keydescs..
		/// </summary>
		/// <returns>The actions.</returns>
		/// <param name="seq">The seqence desc.</param>
		public KeyActionsIo Get(KeySeqDesc seq)
		{
			KeyActionsList actions;
			if (Sequences.TryGetValue(seq, out actions))
				return new KeyActionsIo(this, actions, seq);
			return new KeyActionsIo(this, new KeyActionsList(), seq);
		}

		/// <summary>
		/// Sets the actions for a sequence
		/// </summary>
		/// <param name="seq">Sequence.</param>
		/// <param name="io">Actions.</param>
		public void Set(KeySeqDesc seq, KeyActionsIo io)
		{
			KeyActionsList oldActions;
			// Setting a shorter list than the one stored throws, so actions can only be added
			// through this path.
			if (Sequences.TryGetValue(seq, out oldActions))
			{
				if (oldActions.Count > io.Actions.Count)
					throw new NotImplementedException("Can not remove actions yet");
			}
			else
				oldActions = null;
			if (seq.IsChord)
			{
				// first, can not overwrite an existing chord if it's going to be used as the base of a longer one
				if (oldActions != null && oldActions.IsChordStep)
					throw new KeyRouterException("Can not have [" + seq + "] when [" + Sequences.FindChordFromBase(seq) + "] is a chord");
				// Walks every shorter base of the chord; any base bound to real actions rather
				// than a prefix placeholder blocks the chord.
				KeySeqDesc max_base = seq;
				while (true)
				{
					max_base = max_base.ChordBase;
					if (max_base.NotEmpty())
					{
						KeyActionsList existingActions;
						if (Sequences.TryGetValue(max_base, out existingActions) && !existingActions.IsChordStep)
							throw new KeyRouterException("Can not have chord [" + seq + "] when [" + max_base + "] assigned");
						continue;
					}
					break;
				}
				// add a placeholder for partial chord
				max_base = seq;
				while (true)
				{
					max_base = max_base.ChordBase;
					if (max_base.IsEmpty())
						break;
					Sequences.AddKeyAction(max_base, null);
				}
				Sequences[seq] = io.Actions;
			}
			else if (oldActions != null && oldActions.IsChordStep)
				throw new KeyRouterException("Can not have [" + seq + "] as this is a prefix of the chord [" + Sequences.FindChordFromBase(seq) + "]");
			else
				Sequences[seq] = io.Actions;
		}
		#endregion

		#region Testing
		public static void Test()
		{
		}
		#endregion
	}
}
