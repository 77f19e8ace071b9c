/*
 * Scans an input buffer with a validator; on the first accepted frame it tags that frame with an
 * event and runs an optional action. The class also serializes itself and draws its own editor
 * fields.
 */
using UnityEngine;
using Melvorio.BulkSerialize;
namespace Melvorio
{
	public class InputTrigger
	{
		public GIEV blockedByEvent;
		public GIEV addEventOnTrigger;
		public InputValidator validator;
		public StateAction action;
		/// <summary>
		/// Frames to scan on an unsniffed check; a value below 1 makes Check use inputAssist
		/// instead.
		/// </summary>
		public int sniffFrames = 1;
		public void Prepare(GameAgent ga)
		{
			if (validator != null) validator.Prepare(ga) ;
			if (action != null) action.PrepareAction(ga) ;
		}
		/// <summary>
		/// Returns the index of the first accepted frame within the limit, or -1. Scanning stops at
		/// a frame holding blockedBy: with limit 3, blockedBy in frame 1 and a match only in frame
		/// 2, the result is -1.
		/// </summary>
		private int CheckInput(GameAgent ga, BufferHelp.SlicedBuffer bfr, int length, GIEV blockedBy)
		{
			for(int i=0;i<bfr.Length && i < length;i++)
			{
				if ((blockedBy != GIEV.None) && bfr[i].ContainsEvent(blockedBy)) break;

				if (validator.Validate(ga, bfr[i]))
					return i ;
			}
			return -1;
		}
		/// <summary>
		/// Does nothing without a validator. An unsniffed check scans the sniff window, while a
		/// sniffed one tests only frame 0. On a hit, the event is added before the action runs.
		/// </summary>
		public void Check(GameAgent ga, int inputAssist, bool sniffed, BufferHelp.SlicedBuffer bfr)
		{
			if (validator != null) {
				if (!sniffed) {
					sniffed = true;
					int x;
					x = CheckInput (ga, bfr, sniffFrames < 1 ? inputAssist : sniffFrames, blockedByEvent);
					if (x > -1) {
						bfr [x].AddEvent (addEventOnTrigger);
						if (action != null)
							action.Happen (ga);
						return;
					}
				} else {
					int x;
					x = CheckInput (ga, bfr, 1, blockedByEvent);
					if (x > -1) {
						bfr [x].AddEvent (addEventOnTrigger);
						if (action != null)
							action.Happen (ga);
						return;
					}
				}
			}
		}
		private bool Trigger(GameAgent ga, GameInputFrame gif)
		{
			if (validator != null){
				return validator.Validate(ga, gif);
			}
			return false;
		}
		/// <summary>
		/// Null parts are replaced with defaults first so ReadSerial always finds both. ReadSerial
		/// reads the same order and discards the leading int.
		/// </summary>
		public void WriteSerial(Melvorio.BulkSerialize.Writer w)
		{
			w.AddInt(0);
			w.AddInt(sniffFrames);
			w.AddInt((int)blockedByEvent);
			w.AddInt((int)addEventOnTrigger);
			if (action == null) action = new StateAction();
			action.WriteSerial(w);
			if (validator == null) validator = new InputValidator();
			validator.WriteSerial(w);
		}
		public void ReadSerial(Melvorio.BulkSerialize.Reader r)
		{
			r.GetNextInt();
			sniffFrames = r.GetNextInt();
			blockedByEvent = (GIEV)r.GetNextInt();
			addEventOnTrigger = (GIEV)r.GetNextInt();
			action = StateAction.ReadSerial(r);
			validator = InputValidator.ReadSerial(r);
		}
		public void EditDraw(EditDrawer ed)
		{
			sniffFrames = ed.IntField("Sniff frames", sniffFrames , GUILayout.MaxWidth(100));
			blockedByEvent = (GIEV)ed.EnumPopup("Blocked by Event", (GIEV)blockedByEvent , GUILayout.MaxWidth(150));
			addEventOnTrigger = (GIEV)ed.EnumPopup("Add Event On Trigger", (GIEV)addEventOnTrigger, GUILayout.MaxWidth(150));
			GUILayout.Space(5);
			if (validator == null) validator = new InputValidator();
			validator.EditDraw(ed);
			GUILayout.Space(5);
			ed.Horizontal(0,  ( Rect rr) => { 
				if (GUILayout.Button("Select Action")){
					ed.OpenSelectActionWindow((StateAction a) => {
						action = a;
					}, "Input trigger");
				}
				ed.Colorize(Color.green,() => {
					if (GUILayout.Button("Paste Action", GUILayout.MaxWidth(100))){
						action = ed.PasteAction();
					}
				});
			 });

			if (action != null){
				GUILayout.Space(4);
				ed.Horizontal(0, ( Rect rr) => { GUILayout.Space(16) ;
					ed.DrawStateAction(action);
					GUILayout.Space(6);
				});
			}
			GUILayout.Space(6);
		}
	}
}
