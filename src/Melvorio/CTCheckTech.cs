/*
 * Decides whether an agent's tech input counts. It needs the tech timer at or below the lockout or
 * at or above the window, and a Defend button-down among the first 20 entries of the last input
 * buffer. Prepare binds the validator and resolves the timer name to an id, so it runs before
 * Check. Only the timer name is serialized.
 */
using UnityEngine;

namespace Melvorio
{
	public class CTCheckTech : CheckThing
	{
		public string techTimerID;

		private int techTimerLiveID;

		private InputValidator iv_tech;

		/// <summary>
		/// The validator is built lazily because instances made by ReadSerial start without one.
		/// </summary>
		private void EnsureIV()
		{
			if (iv_tech == null)
			{
				iv_tech = InputValidator.ValidButton(InputValidator.InputType.Defend, InputValidator.ButtonCompare.Down);
			}
		}

		public override void Prepare(GameAgent ga)
		{
			EnsureIV();
			iv_tech.Prepare(ga);
			if (ga.TryGetData(out GameAgentData data))
			{
				techTimerLiveID = data.GetTimerId(techTimerID);
			}
			else
			{
				techTimerLiveID = -1;
			}
		}

		public override bool Check(GameAgent ga)
		{
			if (ga.TryGetControls(out var cont) && ga.TryGetData(out var dat))
			{
				float timer = dat.GetTimer(techTimerLiveID);
				// With lockout 4 and window 12, a timer of 3 or 15 passes and a timer of 8 does
				// not.
				if (timer <= (float)ga.Context.gpSettings.techLockout || timer >= (float)ga.Context.gpSettings.techWindow)
				{
					EnsureIV();
					BufferHelp.SlicedBuffer lastBuffer = cont.LastBuffer;
					if (lastBuffer.Length > 0)
					{
						for (int i = 0; i < 20 && i < lastBuffer.Length; i++)
						{
							if (iv_tech.Validate(ga, lastBuffer[i]))
							{
								return true;
							}
						}
					}
				}
			}
			return false;
		}

		public override void EditDraw(EditDrawer ed)
		{
			ed.Vertical(0f, delegate
			{
				GUILayout.Label("Returns true when tech timer is equal or less than gpSettings.techLockout\nor above gpSettings.techWindow\nand tech action was pressed within gpSettings.techLockout frames");
				techTimerID = ed.TextFieldPick("Tech Timer", techTimerID, "data_t");
			});
		}

		public override void WriteSerial(BulkSerialize.Writer w)
		{
			// ReadSerial reads these two leading ints back and discards them.
			w.AddInt(6);
			w.AddInt(0);
			w.AddString(techTimerID);
		}

		public static CTCheckTech ReadSerial(BulkSerialize.Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new CTCheckTech
			{
				techTimerID = r.GetNextString()
			};
		}
	}
}
