/*
 * Runs a nested action when a check passes and, if Else is enabled, a second nested action when it
 * fails. PrepareAction gives the check a default input check when none is set, then prepares the
 * check and both nested actions so Happen can evaluate them. WriteSerial and EditDraw also fill
 * missing parts with defaults, so a written record always holds a check, an action, the Else flag
 * and an else action.
 */
using Melvorio.BulkSerialize;
using System;
using UnityEngine;

namespace Melvorio
{

	public class SACheckThing : StateAction
	{

		public CheckThing ct;
		public StateAction action;

		/// <summary>
		/// Only gates the else branch at run time; elseAction is still prepared and serialized when
		/// this is false.
		/// </summary>
		public bool Else = false;
		public StateAction elseAction;

		void DefaultChecker()
		{
			ct = new CTInput();
		}

		public override void PrepareAction(GameAgent ga)
		{
			if (ct == null)
			{
				DefaultChecker();
			}
			ct.Prepare(ga);
			if (action != null)
			{
				action.PrepareAction(ga);
			}
			if (elseAction != null)
			{
				elseAction.PrepareAction(ga);
			}
		}

		public override void Happen(GameAgent ga)
		{
			// With no action set, nothing runs, not even the else branch; ct is used without a
			// null check, so PrepareAction must have run.
			if (action != null)
			{
				if (ct.Check(ga))
				{
					action.Happen(ga);
				} else
				{
					if (Else)
					{
						if (elseAction != null)
						{
							elseAction.Happen(ga);
						}
					}
				}
			}
		}

		public override void WriteSerial(Writer w)
		{
			w.AddInt(14);
			w.AddInt(0);
			if (ct == null)
			{
				DefaultChecker();
			}
			ct.WriteSerial(w);
			if (action == null)
			{
				// Writing a placeholder keeps the record layout fixed for ReadSerial, and leaves
				// the field non-null afterwards.
				action = new StateAction();
			}
			action.WriteSerial(w);
			// True is written as 7 and false as 0; ReadSerial accepts any positive value as true,
			// so 7 reads back as true.
			w.AddInt(Else ? 7 : 0);
			if (elseAction == null)
			{
				elseAction = new StateAction();
			}
			elseAction.WriteSerial(w);
		}

		public static SACheckThing ReadSerial(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new SACheckThing
			{
				ct = CheckThing.ReadSerial(r),
				action = StateAction.ReadSerial(r),
				Else = r.GetNextInt() > 0,
				elseAction = StateAction.ReadSerial(r)
			};
		}

		public override void EditDraw(EditDrawer ed)
		{
			ed.Vertical(0f, r =>
			{
				if (GUILayout.Button("Select Check"))
				{
					ed.OpenSelectCheckWindow(cts =>
					{
						ct = cts;
					}, "Select Check");
				}
				if (ct == null)
				{
					DefaultChecker();
				}
				ct.EditDraw(ed);
				GUILayout.Space(5f);
				if (action == null)
				{
					action = new StateAction();
				}
				if (elseAction == null)
				{
					elseAction = new StateAction();
				}
				ed.Horizontal(0f, rr =>
				{
					if (GUILayout.Button("Select Action"))
					{
						ed.OpenSelectActionWindow(sa => {
							action = sa;
						}, "Select Action");
					}
					ed.Colorize(Color.green, () => {
						if (GUILayout.Button("Paste Action", GUILayout.MaxWidth(100f)))
						{
							action = ed.PasteAction();
						}
					});
					GUILayout.Space(6f);
				});
				GUILayout.Space(4f);
				ed.Horizontal(0f, rr =>
				{
					GUILayout.Space(16f);
					ed.DrawStateAction(action);
					GUILayout.Space(6f);
				});
				GUILayout.Space(4f);
				Else = ed.Toggle("Else", Else);
				if (Else)
				{
					GUILayout.Space(4f);
					ed.Horizontal(0f, rr =>
					{
						if (GUILayout.Button("Select Else Action"))
						{
							ed.OpenSelectActionWindow(sa => {
								elseAction = sa;
							}, "Select Else Action");
						}
						ed.Colorize(Color.green, () => {
							if (GUILayout.Button("Paste Action", GUILayout.MaxWidth(100f)))
							{
								elseAction = ed.PasteAction();
							}
						});
						GUILayout.Space(6f);
					});
					GUILayout.Space(4f);
					ed.Horizontal(0f, rr =>
					{
						GUILayout.Space(16f);
						ed.DrawStateAction(elseAction);
						GUILayout.Space(6f);
					});
				}
				GUILayout.Space(6f);
			});
		}

	}

}
