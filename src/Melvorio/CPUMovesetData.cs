/*
 * Holds a CPU character's move list as a Unity asset, draws an editor for each move, and packs the
 * moves into fixed-size structs for runtime use. Each _Move keeps editable lists of inputs, the
 * states it may start from and data conditions; EditDraw shows them beside a scaled preview of the
 * character and the move's attack box. BuiltMoveset turns the list into Move structs, resolving
 * state and data names to ids through the agent's state machine and data, and indexes the moves by
 * source state and by tag. Inputs travel as packed ints: GetInputs builds them and
 * InputMaskToCpuController unpacks one into a controller state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace Melvorio
{
    [CreateAssetMenu(fileName = "CPUMovesetData", menuName = "ScriptableObjects/CPUMovesetData")]
    public class CPUMovesetData : ScriptableObject
	{

		/// <summary>
		/// Caps the inputs per move, both at the editor's Add button and when building, and sizes
		/// Move's fixed input buffers. Its value 16 also serves as the attack bit in GetInputs and
		/// InputMaskToCpuController, so changing it moves that bit too.
		/// </summary>
		const int maxNumInputs		= 16;
		/// <summary>
		/// Caps the data requisites per move in the editor and in the build, and sizes Move's fixed
		/// requisite buffers.
		/// </summary>
		const int maxNumDataReqs	= 4;
		//---------------------------------------------------------

		#region editor variables
		[HideInInspector]
		public List<_Move> _moves;
		#endregion
		#region player dimensions
		/// <summary>
		/// Character size in move units, read only by the preview in EditDraw, where each unit
		/// becomes zoom pixels.
		/// </summary>
		public float characterHeight = 5f;
		public float characterWidth = 3f;
		/// <summary>
		/// Height above the preview's ground line of the point that attack boxes are measured from.
		/// </summary>
		public float characterCenterHeight = 2.5f;
		#endregion

		#region subclasses
		#region _Move
		/// <summary>
		/// One move as the editor stores it; BuiltMoveset converts each one to a Move.
		/// </summary>
		[System.Serializable]
		public class _Move{


			#region editor

			/// <summary>
			/// Scroll position of this move's editor; it is not serialized, so it resets when the
			/// asset reloads.
			/// </summary>
			[NonSerialized]
			Vector2 editscroll;
			[NonSerialized]
			int tab;


			/// <summary>
			/// Every single-bit tag up to LAST, in bit order. BuildTags fills it, and the tag
			/// buttons of all moves share it.
			/// </summary>
			static List<Tag> allTags;

			/// <summary>
			/// Returns an independent copy: the three lists get new element objects, so editing the
			/// copy leaves this move alone. As a side effect it replaces this move's null lists
			/// with empty ones.
			/// </summary>
			public _Move MakeDuplicate()
			{
				_Move m = new _Move();

				m.comment = comment;

				// Tag is an enum, so copying the values is enough.
				m.tags = new List<Tag>();
				m.tags.AddRange(tags);

				m.standardMove = standardMove;

				m.fromStates = new List<FromState>();
				if(fromStates == null) fromStates = new List<FromState>();
				foreach(FromState ss in fromStates) m.fromStates.Add(new FromState() {
					state = ss.state,
					fromFrame = ss.fromFrame,
					untilFrame = ss.untilFrame
				});

				m.dataRequisites = new List<DataRequisite>();
				if(dataRequisites == null) dataRequisites = new List<DataRequisite>();
				foreach(DataRequisite ssss in dataRequisites) m.dataRequisites.Add(new DataRequisite() {
					data = ssss.data,
					timer = ssss.timer,
					compare = ssss.compare,
					value = ssss.value
				});

				m.skillgate = skillgate;
				m.repeatPreventionId = repeatPreventionId;
				m.hitboxStartup = hitboxStartup;

				m.inputs = new List<Input>();
				if(inputs == null) inputs = new List<Input>();
				foreach(Input i in inputs) m.inputs.Add(new Input() {
					atFrame = i.atFrame,
					attack = i.attack,
					defend = i.defend,
					dir = i.dir,
					fun = i.fun,
					jump = i.jump,
					special = i.special,
					strong = i.strong,
					taunt = i.taunt
				});

				m.move = move;
				m.attackArea = attackArea;
				m.attackSend = attackSend;
				m.reversable = reversable;
				m.allowDirectionInputInfluence = allowDirectionInputInfluence;

				return m;
			}

			/// <summary>
			/// ORs the tags into one bit mask. An empty list gives 0 (NONE), and a repeated tag
			/// changes nothing. Example: Fast and Aerial give 4 | 1024 = 1028.
			/// </summary>
			public int GetTags(){
				int i = 0;
				foreach(Tag tag in tags)
					i |= (int)tag;
				return i;
			}

			/// <summary>
			/// Packs each input into an int: the direction 1–9 in the low four bits, then one bit
			/// per button from 16 (attack) up to 1024 (taunt). Example: direction 6 with attack and
			/// jump gives 6 | 16 | 128 = 150. InputMaskToCpuController reads the same layout back.
			/// </summary>
			public int[] GetInputs(){
				int[] buffer = new int[inputs.Count];
				for(int i = 0; i < inputs.Count; i++){
					Input input = inputs[i];
					int result = input.dir;
					if(input.attack)
						result |= maxNumInputs;
					if(input.strong)
						result |= 32;
					if(input.special)
						result |= 64;
					if(input.jump)
						result |= 128;
					if(input.defend)
						result |= 256;
					if(input.fun)
						result |= 512;
					if(input.taunt)
						result |= 1024;
					buffer[i] = result;
				}
				return buffer;
			}

			/// <summary>
			/// Draws the whole editor for this move and returns GUI.changed, so the caller can tell
			/// whether anything was edited this frame. zoom is copied into z because a ref
			/// parameter cannot be used inside the lambdas; z is written back at the end.
			/// </summary>
			public bool EditDraw(EditDrawer ed, CPUMovesetData md, ref float zoom){
				float z = zoom;
				editscroll = ed.Scroll(editscroll,()=>{
					ed.Vertical(0f, (Rect rOuter)=>{
						ed.Horizontal(0f, (Rect rrrrrr)=>{

							ed.Vertical(0f, (Rect r_stats)=>{
								comment = ed.TextField("Comment", comment);

								ed.Horizontal(0f, (Rect rr)=>{
									GUILayout.Label("Skill Required: ");
									// Buttons 1 to 9 set the skill gate, and the current one is
									// tinted green.
									for(int i = 1; i < 10; i++){
										ed.Colorize(skillgate == i ? Color.green : GUI.color,()=>{
											if(GUILayout.Button(i + "",GUILayout.MaxWidth(25))){
												skillgate = i;
											}
										});
									}
								});

								ed.Horizontal(0f, (Rect rr)=>{
									GUILayout.Label("Repeat prevention id");
									repeatPreventionId = ed.TextField(repeatPreventionId);
									GUILayout.Label("Startup frames");
									hitboxStartup = ed.IntField(hitboxStartup);
								});

								ed.Horizontal(0f, (Rect rr)=>{
									move.x = ed.FloatFieldSlidable("Move Forward:", move.x);
									move.y = ed.FloatFieldSlidable("Move Up:", move.y);
								});

								ed.Horizontal(0f, (Rect rr)=>{
									attackArea.x = ed.FloatFieldSlidable("ATK Area Left:", attackArea.x);
									attackArea.y = ed.FloatFieldSlidable("ATK Area Bottom:", attackArea.y);
								});

								ed.Horizontal(0f, (Rect rr)=>{
									attackArea.z = ed.FloatFieldSlidable("ATK Area Right:", attackArea.z);
									attackArea.w = ed.FloatFieldSlidable("ATK Area Top:", attackArea.w);
								});

								ed.Horizontal(0f, (Rect rr)=>{
									reversable = ed.Toggle("Reversable:", reversable);
									allowDirectionInputInfluence = ed.Toggle("Allow input infl.:", allowDirectionInputInfluence);
								});

								ed.Horizontal(0f, (Rect rr)=>{
									attackSend.x = ed.FloatFieldSlidable("ATK Send X:", attackSend.x);
									attackSend.y = ed.FloatFieldSlidable("ATK Send Y:", attackSend.y);
								});

								//-------------------------------------------------------------

								if(tags == null) tags = new List<Tag>();
								// DrawTagList reads allTags, so BuildTags must have run before the
								// first draw.
								DrawTagList(ed, tags);

							});

							// Preview panel showing a ground line with unit ticks, the character
							// box and the attack box, at z pixels per unit.
							ed.Vertical(400f, (Rect r_vis)=>{

								ed.DrawCustomBox(r_vis);

								GUILayout.Space(280);
								// Zoom runs from 3 to 25 pixels per unit.
								z = GUILayout.HorizontalSlider(z, 3, 25);
								GUILayout.Space(20);


								// Unity GUI y grows downward, so the preview subtracts from y to
								// go up.
								Vector2 center = r_vis.center;


								Rect r = r_vis;
								r.width = 1;
								r.center = center;
								ed.DrawCustomBox(r);
								r.width = r_vis.width;
								r.height = 1;
								center.y += 50;
								r.center = center;
								ed.DrawCustomBox(r);
								r.width = 1;
								// Minor ticks, one per unit, grow from 2 to 10 pixels as zoom
								// rises from 3 to 10, so they stay short when tightly packed. At
								// z=3 the height is Lerp(10,2,1)=2; from z=10 upward it is 10.
								r.height = z < 10 ? Mathf.Lerp(10, 2, 1-(z-3)/7) : 10;
								for(int i = -5; i < 6; i++){
									r.center = center + Vector2.right*i*z;
									ed.DrawCustomBox(Clip(r,r_vis));
								}
								r.height = 10;
								// Major ticks every five units, always 10 pixels long.
								for(int i = -5; i < 6; i++){
									r.center = center + Vector2.right*i*z*5;
									ed.DrawCustomBox(Clip(r,r_vis));
								}
								r.height = 1;
								r.width = z < 10 ? Mathf.Lerp(10, 2, 1-(z-3)/7) : 10;
								for(int i = -5; i < 6; i++){
									// Vector2.up adds to y, so these ticks run along the vertical
									// axis in GUI space. With i from -5 to 5 they fall on both
									// sides of the ground line.
									r.center = center + Vector2.up*i*z;
									ed.DrawCustomBox(Clip(r,r_vis));
								}
								r.width = 10;
								for(int i = -5; i < 6; i++){
									r.center = center + Vector2.up*i*z*5;
									ed.DrawCustomBox(Clip(r,r_vis));
								}

								// The character box stands on the ground line: its center is moved
								// up by half its height.
								Rect character = new Rect(center,new Vector2(md.characterWidth*z,md.characterHeight*z));
								character.center = center + Vector2.down * md.characterHeight * .5f * z;
								ed.Colorize(Color.yellow,()=>{
									ed.DrawCustomBox(Clip(character,r_vis));
								});

								// Attack boxes are placed relative to this point,
								// characterCenterHeight units above the ground.
								Vector2 charCenter = new Vector2(center.x,center.y - md.characterCenterHeight * z);

								// A reversable move also shows its mirrored box in blue, facing
								// left.
								if(reversable){
									ed.Colorize(Color.blue,()=>{
										Rect att = new Rect(charCenter, new Vector2(
											attackArea.z - attackArea.x,
											attackArea.w - attackArea.y
										) * z );
										// The float product is formed before the division, so / 2
										// halves it. Grouping 1/2 or -1/2 on its own would be
										// integer division and give 0.
										Vector2 offset =
											new Vector2(
												(attackArea.z + attackArea.x) * -1/2,
												(attackArea.w + attackArea.y) * -1/2
											) * z;
										att.center = charCenter + offset;
										ed.DrawCustomBox(Clip(att,r_vis));
									});
								}

								ed.Colorize(Color.red,()=>{
									// The red box is the attack area facing right. x is left, y
									// bottom, z right and w top, in units from charCenter with up
									// positive, so y is negated for the GUI. Example: area (1, -1,
									// 3, 1) at z=10 gives a 20 by 20 box centered 20 pixels right
									// of charCenter.
									Rect att = new Rect(charCenter, new Vector2(
										attackArea.z - attackArea.x,
										attackArea.w - attackArea.y
									) * z );
									Vector2 offset =
										new Vector2(
											(attackArea.z + attackArea.x) * 1/2,
											(attackArea.w + attackArea.y) * -1/2
										) * z;
									att.center = charCenter + offset;
									ed.DrawCustomBox(Clip(att,r_vis));
								});
							}, GUILayout.MinWidth(400), GUILayout.MaxHeight(300));

						});

						GUILayout.Space(8);

						// Lower row: inputs, from states and data requisites side by side.
						GUILayout.BeginHorizontal();

						GUILayout.BeginVertical(GUILayout.Width(250));
						GUILayout.Label("INPUT");
						GUILayout.Space(8);
						DrawInput(ed);
						GUILayout.EndVertical();

						GUILayout.Space(8);

						GUILayout.BeginVertical(GUILayout.Width(400));
						GUILayout.Label("FROM STATES");
						GUILayout.Space(8);
						DrawFromStates(ed);
						GUILayout.EndVertical();

						GUILayout.Space(8);

						GUILayout.BeginVertical(GUILayout.Width(400));
						GUILayout.Label("DATA REQUISITES");
						GUILayout.Space(8);
						DrawDataRequisites(ed);
						GUILayout.EndVertical();

						GUILayout.EndHorizontal();

						GUILayout.FlexibleSpace();
				});
				});

				zoom = z;
				return GUI.changed;
			}

			/// <summary>
			/// Shrinks r so it lies inside clip, keeping boxes within the preview panel. Example: r
			/// at x=-5, width 10, in a clip at x=0, width 100, becomes x=0, width 5. A rect wholly
			/// to one side ends with zero width, and any side still longer than clip's is cut to
			/// clip's size.
			/// </summary>
			Rect Clip(Rect r, Rect clip){

				if(r.position.x < clip.position.x){
					float x = clip.position.x - r.position.x;
					r.width = x < r.width ? r.width - x : 0;
					r.position = new Vector2(clip.position.x,r.position.y);
				}else if(r.position.x > clip.position.x + clip.width){
					r.position = new Vector2(clip.position.x,r.position.y);
					r.width = 0;
				}else if(r.position.x + r.width > clip.position.x + clip.width){
					r.width = (clip.position.x + clip.width) - r.position.x;
				}

				if(r.position.y < clip.position.y){
					float y = clip.position.y - r.position.y;
					r.height = y < r.height ? r.height - y : 0;
					r.position = new Vector2(r.position.x,clip.position.y);
				}else if(r.position.y > clip.position.y + clip.height){
					r.position = new Vector2(r.position.x,clip.position.y);
					r.height = 0;
				}else if(r.position.y + r.height > clip.position.y + clip.height){
					r.height = (clip.position.y + clip.height) - r.position.y;
				}

				if(r.width > clip.width)
					r.width = clip.width;
				if(r.height > clip.height)
					r.height = clip.height;

				return r;
			}

			#region tags
			/// <summary>
			/// Fills allTags with 1&lt;&lt;0, 1&lt;&lt;1 and so on, stopping after the first value
			/// that reaches LAST. With LAST = ShieldBreak (1&lt;&lt;17) that makes 18 tags. The
			/// bound of 31 keeps the shift within a positive int.
			/// </summary>
			public static void BuildTags(){
				allTags = new List<Tag>();
				for(int i = 0; i < 31; i++){
					Tag t = (Tag)(1 << i);
					allTags.Add(t);
					if(t >= Tag.LAST)
						break;
				}
			}

			/// <summary>
			/// Draws buttons for up to n tags starting at index i, then advances i past them. A
			/// button adds its tag if absent and removes it if present, so these buttons never add
			/// a duplicate.
			/// </summary>
			static void DrawNextTags(EditDrawer ed, ref int i, int n, List<Tag> tags){
				int end = Math.Min(i+n,allTags.Count);
				int start = i;
				ed.Horizontal(0f, (Rect rr)=>{
					for(int j = start; j < end; j++){
						Tag tag = allTags[j];
						ed.Colorize(tags.Contains(tag) ? Color.green : GUI.color,()=>{
							if(GUILayout.Button(tag.ToString())){
								if(tags.Contains(tag))
									tags.Remove(tag);
								else
									tags.Add(tag);
							}
						});
					}
				});
				// i is set only after the horizontal group, so the caller sees the new index only
				// once ed.Horizontal has run its callback.
				i = end;
			}

			/// <summary>
			/// Lays the tags out five per row, so 18 tags give rows of 5, 5, 5 and 3. The do-while
			/// draws at least one row even when there are no tags.
			/// </summary>
			public static void DrawTagList(EditDrawer ed, List<Tag> tags){
				int i = 0;

				ed.Vertical(0f, (Rect r) => {
					// The loop advances only through i, which the callback changes, so it depends
					// on ed.Horizontal running the callback before it returns.
					do{
						ed.Horizontal(0f, (Rect rr) => {
							DrawNextTags(ed, ref i, 5, tags);
						});
					} while(i < allTags.Count);
				});
			}
			#endregion

			#region editor drawer segments

			/// <summary>
			/// Clipboards shared by every move, so entries copied in one move can replace
			/// another's. They hold the same element objects rather than copies, so after Replace
			/// both moves share those entries.
			/// </summary>
			static List<FromState> copyfromstates = new List<FromState>();
			static List<DataRequisite> copydatarequisites = new List<DataRequisite>();
			static List<Input> copyinputs = new List<Input>();

			void DrawFromStates(EditDrawer ed)
			{
				if(fromStates == null) fromStates = new List<FromState>();

				ed.Vertical(0f, (Rect r) => {
					ed.DrawCustomBox(r);

					ed.Horizontal(0f, (Rect rr)=>{
						GUILayout.Label("Standard Input:");
						standardMove = (GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves)ed.EnumPopup(standardMove);
					});

					ed.Horizontal(0f, (Rect rr)=>{
						if(GUILayout.Button("Copy All")){
							copyfromstates.Clear();
							for(int i = 0; i < fromStates.Count; i++)
								copyfromstates.Add(fromStates[i]);
						}
						if(GUILayout.Button("Replace with " + copyfromstates.Count)){
							fromStates = new List<FromState>(copyfromstates);
						}
					});

					// A deletion is only recorded inside the loop and applied afterwards, so the
					// list is not changed while it is being drawn. At most one entry goes per
					// frame, and the bounds check guards the recorded index.
					int remove = -1;

					for(int i = 0; i < fromStates.Count; i++){
						ed.Horizontal(0f, (Rect rr)=>{
							fromStates[i].EditDraw(ed);
							if(GUILayout.Button(ed.Del, GUILayout.MaxWidth(20))){
								 remove = i;
							}
						});
					}

					if(GUILayout.Button(ed.Add)){
						// New from states default to the idle state over frames 0 to 60.
						fromStates.Add(new FromState() {
							state = "idle",
							fromFrame = 0,
							untilFrame = 60
						});
					}

					if(remove > -1 && remove < fromStates.Count)
						fromStates.RemoveAt(remove);
				});

			}

			void DrawDataRequisites(EditDrawer ed)
			{
				if(dataRequisites == null) dataRequisites = new List<DataRequisite>();

				ed.Vertical(0f, (Rect r) => {
					ed.DrawCustomBox(r);

					ed.Horizontal(0f, (Rect rr)=>{
						if(GUILayout.Button("Copy All")){
							copydatarequisites.Clear();
							for(int i = 0; i < dataRequisites.Count; i++)
								copydatarequisites.Add(dataRequisites[i]);
						}
						if(GUILayout.Button("Replace with " + copydatarequisites.Count)){
							dataRequisites = new List<DataRequisite>(copydatarequisites);
						}
					});

					int remove = -1;

					for(int i = 0; i < dataRequisites.Count; i++){
						ed.Horizontal(0f, (Rect rr)=>{
							dataRequisites[i].EditDraw(ed);
							if(GUILayout.Button(ed.Del, GUILayout.MaxWidth(20))){
								remove = i;
							}
						});
					}

					// The Add button disappears once four requisites exist, matching the four
					// slots Move has for them.
					if(dataRequisites.Count < maxNumDataReqs && GUILayout.Button(ed.Add)){
						dataRequisites.Add(new DataRequisite() {
							data = "data/timer id",
							timer = false,
							compare = DataCompare.Equal,
							value = 0
						});
					}

					if(remove > -1 && remove < dataRequisites.Count)
						dataRequisites.RemoveAt(remove);
				});
			}

			void DrawInput(EditDrawer ed)
			{
				if(inputs == null) inputs = new List<Input>();

				ed.Vertical(0f, (Rect r) => {
					ed.DrawCustomBox(r);

					ed.Horizontal(0f, (Rect rr)=>{
						if(GUILayout.Button("Copy All")){
							copyinputs.Clear();
							for(int i = 0; i < inputs.Count; i++)
								copyinputs.Add(inputs[i]);
						}
						if(GUILayout.Button("Replace with " + copyinputs.Count)){
							inputs = new List<Input>(copyinputs.Count);
							for(int i = 0; i < copyinputs.Count; i++)
								inputs.Add(copyinputs[i]);
						}
					});

					int remove = -1;

					for(int i = 0; i < inputs.Count; i++){
						ed.Horizontal(0f, (Rect rr)=>{
							inputs[i].EditDraw(ed);
							if(GUILayout.Button(ed.Del, GUILayout.MaxWidth(20))){
								remove = i;
							}
						});
					}

					// The Add button disappears at sixteen inputs. A new input lands one frame
					// after the last one, for example at 13 after an input at frame 12, or at
					// frame 0 in an empty list.
					if(inputs.Count < maxNumInputs && GUILayout.Button(ed.Add)){
						inputs.Add(new Input() {
							atFrame = inputs.Count > 0 ? inputs[inputs.Count-1].atFrame + 1 : 0
						});
					}

					if(remove > -1 && remove < inputs.Count)
						inputs.RemoveAt(remove);
				});
			}
			#endregion
			#endregion


			#region subsubclasses

			/// <summary>
			/// One step of a move's input sequence: the frame it starts at, a stick direction and
			/// which buttons are down.
			/// </summary>
			[System.Serializable]
			public class Input{

				public void EditDraw(EditDrawer ed){
					ed.Horizontal(0f, (Rect r)=>{
						ed.Vertical(0f, (Rect rr)=>{
							GUILayout.Label("At Frame");
							atFrame = ed.IntField(atFrame);
						});
						ed.Vertical(0f, (Rect rr)=>{
							GUILayout.Label("Control Stick");

							ed.Horizontal(0f, (Rect rrr)=>{
								// Directions follow a numeric keypad: 7 8 9 on top, 4 5 6 in the
								// middle with 5 as neutral, and 1 2 3 at the bottom.
								DrawDirButton(ed, 7,"↖",GUILayout.MaxWidth(50),GUILayout.Height(35));
								DrawDirButton(ed, 8,"↑",GUILayout.MaxWidth(50),GUILayout.Height(35));
								DrawDirButton(ed, 9,"↗",GUILayout.MaxWidth(50),GUILayout.Height(35));
							});
							ed.Horizontal(0f, (Rect rrr)=>{
								DrawDirButton(ed, 4,"←",GUILayout.MaxWidth(50),GUILayout.Height(35));
								DrawDirButton(ed, 5,"•",GUILayout.MaxWidth(50),GUILayout.Height(35));
								DrawDirButton(ed, 6,"→",GUILayout.MaxWidth(50),GUILayout.Height(35));
							});
							ed.Horizontal(0f, (Rect rrr)=>{
								DrawDirButton(ed, 1,"↙",GUILayout.MaxWidth(50),GUILayout.Height(35));
								DrawDirButton(ed, 2,"↓",GUILayout.MaxWidth(50),GUILayout.Height(35));
								DrawDirButton(ed, 3,"↘",GUILayout.MaxWidth(50),GUILayout.Height(35));
							});

						});
						ed.Vertical(0f, (Rect rr)=>{
							ed.Horizontal(0f, (Rect rrr)=>{
								attack = DrawButton(ed,attack,"ATK",GUILayout.MaxWidth(50),GUILayout.Height(35));
								strong = DrawButton(ed,strong,"STR",GUILayout.MaxWidth(50),GUILayout.Height(35));
								special = DrawButton(ed,special,"SPC",GUILayout.MaxWidth(50),GUILayout.Height(35));
							});
							ed.Horizontal(0f, (Rect rrr)=>{
								jump = DrawButton(ed,jump,"JMP",GUILayout.MaxWidth(50),GUILayout.Height(35));
								defend = DrawButton(ed,defend,"DEF",GUILayout.MaxWidth(50),GUILayout.Height(35));
								fun = DrawButton(ed,fun,"FUN",GUILayout.MaxWidth(50),GUILayout.Height(35));
								taunt = DrawButton(ed,taunt,"TNT",GUILayout.MaxWidth(50),GUILayout.Height(35));
							});
						});
					});
				}

				void DrawDirButton(EditDrawer ed, int d, string str, params GUILayoutOption[] options){
					ed.Colorize(dir == d ? Color.green : GUI.color, ()=>{
						if(GUILayout.Button(str,options)){
							dir = d;
						}
					});
				}

				/// <summary>
				/// b is a copy of the field, so the toggled value is returned for the caller to
				/// assign. The lambda captures b, so its change is seen here.
				/// </summary>
				bool DrawButton(EditDrawer ed, bool b, string c, params GUILayoutOption[] options){
					ed.Colorize(b ? Color.green : GUI.color, ()=>{
						if(GUILayout.Button(c,options)){
							b = !b;
						}
					});
					return b;
				}



				public int atFrame;
				/// <summary>
				/// Defaults to 5, the neutral stick.
				/// </summary>
				public int dir = 5;
				public bool attack;
				public bool strong;
				public bool special;
				public bool jump;
				public bool defend;
				public bool fun;
				public bool taunt;

			}

			/// <summary>
			/// A state the move may start from, plus the frame window of that state in which it may
			/// start.
			/// </summary>
			[System.Serializable]
			public class FromState{

				public void EditDraw(EditDrawer ed){
					ed.Horizontal(0f, (Rect r)=>{
						GUILayout.Label("From State:");
						state = ed.TextField(state);
						GUILayout.Label("From Frame:");
						fromFrame = ed.IntField(fromFrame);
						GUILayout.Label("Until Frame:");
						untilFrame = ed.IntField(untilFrame);
					});
				}

				/// <summary>
				/// State name, resolved to an id by the state machine at build time.
				/// </summary>
				public string state;
				public int fromFrame;
				public int untilFrame;
			}

			/// <summary>
			/// A condition on a named data value or timer. At build time it becomes a
			/// CPUMovesetData.DataRequisite, with the name turned into an id.
			/// </summary>
			[System.Serializable]
			public class DataRequisite{

				public void EditDraw(EditDrawer ed){
					ed.Horizontal(0f, (Rect r)=>{
						GUILayout.Label("Data Id:");
						data = ed.TextField(data);
						GUILayout.Label("Is Timer:");
						timer = ed.Toggle(timer);
						GUILayout.Label("Compare:");
						compare = (DataCompare)ed.EnumPopup(compare);
						GUILayout.Label("Value:");
						value = ed.FloatField(value);
					});
				}

				public string data;
				public bool timer;
				public DataCompare compare;
				public float value;
			}
        




        #endregion

        /// <summary>
        /// GetTags ORs this list, and BuiltMoveset indexes the move under each entry.
        /// </summary>
        public List<Tag> tags;
			public GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves standardMove = GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.NONE;
			public List<FromState> fromStates;
			public List<DataRequisite> dataRequisites;
			/// <summary>
			/// The editor offers 1 to 9.
			/// </summary>
			public int skillgate = 1;
			/// <summary>
			/// Turned into a uint id by GameIDs.GetId at build time.
			/// </summary>
			public string repeatPreventionId = string.Empty;
			public int hitboxStartup;
			public List<Input> inputs;
			/// <summary>
			/// x is forward and y is up, per the editor labels.
			/// </summary>
			public Vector2 move;
			/// <summary>
			/// Attack box in units from the character's attack point: x left, y bottom, z right, w
			/// top.
			/// </summary>
			public Vector4 attackArea;
			public Vector2 attackSend;
			public bool reversable;
			public bool allowDirectionInputInfluence;
			public string comment;
        }
        #endregion
        #endregion

        #region built classes

        /// <summary>
        /// Stored as an int in Move and cast back, so member order matters to built data.
        /// </summary>
        public enum DataCompare
		{
			Equal,
			NotEqual,
			Larger,
			Smaller,
			EOLarger,
			EOSmaller
		}

		/// <summary>
		/// Runtime form of a move. Fixed-size buffers hold its inputs and requisites inline;
		/// reading them needs an unsafe context and does no bounds checks.
		/// </summary>
		public unsafe struct Move
		{
			#region built variables

			public int id;
			public int tags;
			public int skillgate;
			public uint repeatPreventionId;
			public int hitboxStartup;
			public GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves standardMove;
			/// <summary>
			/// True when the authored move listed any from state.
			/// </summary>
			public bool stateLocked;
			/// <summary>
			/// Number of filled requisite slots, at most maxNumDataReqs.
			/// </summary>
			public int dataReqs;
			public int inputs;

			/// <summary>
			/// Frame of each input, in authored order.
			/// </summary>
			public fixed int inputAtFrame[maxNumInputs];

			/// <summary>
			/// Packed inputs from _Move.GetInputs, parallel to inputAtFrame.
			/// </summary>
			public fixed int input[maxNumInputs];

			public fixed int dataReqsData[maxNumDataReqs];

			public fixed bool dataReqsTimer[maxNumDataReqs];

			public fixed int dataReqsCompare[maxNumDataReqs];

			public fixed float dataReqsValue[maxNumDataReqs];


			public Vector2 move;
			public Vector4 attackArea;
			public Vector2 attackSend;
			/// <summary>
			/// Copied from _Move.reversable.
			/// </summary>
			public bool reversed;
			public bool allowDirectionInputInfluence;
			public int score;
			#endregion

			#region utility
			public bool HasTags(Tag mask){
				return HasTags((int)mask);
			}
			/// <summary>
			/// True only when every bit of mask is set, so a mask of 0 always passes. Example: tags
			/// 1028 (Fast|Aerial) pass mask 4 but fail Fast|Grab (132), since 1028 &amp; 132 = 4.
			/// </summary>
			public bool HasTags(int mask){
				return (tags & mask) == mask;
			}

			/// <summary>
			/// The frame of the last input; 0 for a move without inputs.
			/// </summary>
			public int GetNumFrames(){
				return inputs > 0 ? inputAtFrame[inputs - 1] : 0;
			}

			/// <summary>
			/// The packed input of the latest entry at or before frame; 0 (no input) before the
			/// first.
			/// </summary>
			public int GetMostRecentInputAtFrame(float frame){
				int found = 0;
				// The scan stops at the first entry later than frame, so entries after an
				// out-of-order one are never reached. Example: entries at 0, 10 and 20 with frame
				// 15 return the second entry's input.
				for(int i = 0; i < inputs && inputAtFrame[i] <= frame; i++)
					found = input[i];
				return found;
			}

			/// <summary>
			/// Reads slot i with no check against dataReqs; only slots below dataReqs hold built
			/// values.
			/// </summary>
			public DataRequisite GetDataRequisite(int i){
				return new DataRequisite{
					data = dataReqsData[i],
					timer = dataReqsTimer[i],
					compare = (DataCompare)dataReqsCompare[i],
					value = dataReqsValue[i]
				};
			}
			#endregion



		}

		/// <summary>
		/// Built requisite. data is an id from GameAgentData: a timer id when timer is set, a float
		/// id otherwise.
		/// </summary>
		public struct DataRequisite
		{
			public int data;
			public bool timer;
			public DataCompare compare;
			public float value;
		}

		/// <summary>
		/// One entry of MovesFromState: a move and the frame window of the source state in which it
		/// may begin.
		/// </summary>
		public struct MoveFromState
		{
			public int moveid;
			public int fromFrameOfState;
			public int untilFrameOfState;
		}

		/// <summary>
		/// Each tag is one bit, so a move's tags fit in one int mask.
		/// </summary>
		[Flags]
		public enum Tag
		{
			NONE		= 0,

			Normal		= 1 << 0,
			Kill		= 1 << 1,

			Fast		= 1 << 2,
			Slow		= 1 << 3,
			Recovery	= 1 << 4,

			Free		= 1 << 5,
			Projectile	= 1 << 6,
			Grab		= 1 << 7,
			Counter		= 1 << 8,

			Grounded	= 1 << 9,
			Aerial		= 1 << 10,

			AntiMixup	= 1 << 11,
			AntiHang	= 1 << 12,

			CheckSafety	= 1 << 13,

			/// <summary>
			/// LAST names ShieldBreak before it is declared, which C# allows for enum members;
			/// BuildTags stops after adding the tag that reaches LAST, so a new highest tag needs
			/// LAST moved with it.
			/// </summary>
			LAST		= ShieldBreak,
			Evasion		= 1 << 14,
			Boost		= 1 << 15,
			HoldInPlace	= 1 << 16,
			ShieldBreak	= 1 << 17,
			/// <summary>
			/// Eighteen set bits, covering Normal through ShieldBreak.
			/// </summary>
			ALL			= (1 << 18) - 1
		}

		/// <summary>
		/// Built result. Each Move's id equals its index in AllMoves, and that index is what the
		/// state and tag lookups hold.
		/// </summary>
		public class BuiltMoveset{
			public Move[] AllMoves { get; private set; }
			public Dictionary<int, MoveFromState[]> MovesFromState { get; private set; }
			public Dictionary<Tag, int[]> MovesFromTags { get; private set; }

			/// <summary>
			/// Packs the authored moves for one agent: states and data resolved to its ids, inputs
			/// in frame order (at most maxNumInputs), moves listed by the state they may follow and
			/// by each tag they carry.
			/// </summary>
			public unsafe BuiltMoveset(List<_Move> moves, GameAgentStateMachine state, GameAgentData data){
				// Each _Move's tags, fromStates, dataRequisites and inputs must be non-null,
				// because Count and foreach read them unchecked. The editor replaces null lists
				// with empty ones when it draws them.
				AllMoves = new Move[moves.Count];
				var fromState = new Dictionary<int, List<MoveFromState>>();
				var fromTag = new Dictionary<Tag, List<int>>();
				for(int i = 0; i < moves.Count; i++){
					_Move src = moves[i];
					Move m = new Move{
						id = i,
						tags = src.GetTags(),
						skillgate = src.skillgate,
						repeatPreventionId = GameIDs.GetId(src.repeatPreventionId),
						hitboxStartup = src.hitboxStartup,
						standardMove = src.standardMove,
						stateLocked = src.fromStates.Count > 0,
						dataReqs = Math.Min(src.dataRequisites.Count, maxNumDataReqs),
						inputs = Math.Min(src.inputs.Count, maxNumInputs),
						move = src.move,
						attackArea = src.attackArea,
						attackSend = src.attackSend,
						reversed = src.reversable,
						allowDirectionInputInfluence = src.allowDirectionInputInfluence
					};
					// All inputs are packed, but only the first m.inputs are copied, so entries
					// beyond sixteen are dropped.
					int[] packed = src.GetInputs();
					for(int j = 0; j < m.inputs; j++){
						m.inputAtFrame[j] = src.inputs[j].atFrame;
						m.input[j] = packed[j];
					}
					for(int j = 0; j < m.dataReqs; j++){
						var dr = src.dataRequisites[j];
						// The timer flag picks which id space the name is resolved in.
						m.dataReqsData[j] = dr.timer ? data.GetTimerId(dr.data) : data.GetFloatId(dr.data);
						m.dataReqsTimer[j] = dr.timer;
						m.dataReqsCompare[j] = (int)dr.compare;
						m.dataReqsValue[j] = dr.value;
					}
					AllMoves[i] = m;
					// A move with several from-state entries for the same state is listed under
					// that state once per entry.
					foreach(var fs in src.fromStates){
						int sid = state.GetStateId(fs.state);
						if(!fromState.TryGetValue(sid, out var list))
							fromState[sid] = list = new List<MoveFromState>();
						list.Add(new MoveFromState{ moveid = i, fromFrameOfState = fs.fromFrame, untilFrameOfState = fs.untilFrame });
					}
					foreach(Tag tag in src.tags){
						if(!fromTag.TryGetValue(tag, out var list))
							fromTag[tag] = list = new List<int>();
						list.Add(i);
					}
				}
				// The working lists become arrays once all moves are in.
				MovesFromState = new Dictionary<int, MoveFromState[]>();
				foreach(var kv in fromState)
					MovesFromState[kv.Key] = kv.Value.ToArray();
				MovesFromTags = new Dictionary<Tag, int[]>();
				foreach(var kv in fromTag)
					MovesFromTags[kv.Key] = kv.Value.ToArray();
			}
		}
        #endregion



        /// <summary>
        /// Converts an input int into a ComputerController.State
        /// </summary>
        public static ComputerController.State InputMaskToCpuController(int mask){

			// Reads the layout written by GetInputs: bit 16 for attack up to 1024 for taunt.
			ComputerController.State state = new ComputerController.State() {
				Attack		= (mask & maxNumInputs) > 0,
				Strong		= (mask & 32) > 0,
				Special		= (mask & 64) > 0,
				Jump		= (mask & 128) > 0,
				Defend		= (mask & 256) > 0,
				Fun			= (mask & 512) > 0,
				Taunt		= (mask & 1024) > 0
			};

			// The low four bits hold the direction in keypad layout, so 150 & 15 = 6 gives (1, 0).
			// A value of 0, which GetMostRecentInputAtFrame returns before the first input, or any
			// value above 9 matches no case and leaves Joystick unassigned here.
			switch(mask & 0b1111){
				case 1:
					state.Joystick = new Vector2(-1, -1);
					break;
				case 2:
					state.Joystick = new Vector2(0, -1);
					break;
				case 3:
					state.Joystick = new Vector2(1, -1);
					break;
				case 4:
					state.Joystick = new Vector2(-1, 0);
					break;
				case 5:
					state.Joystick = new Vector2(0, 0);
					break;
				case 6:
					state.Joystick = new Vector2(1, 0);
					break;
				case 7:
					state.Joystick = new Vector2(-1, 1);
					break;
				case 8:
					state.Joystick = new Vector2(0, 1);
					break;
				case 9:
					state.Joystick = new Vector2(1, 1);
					break;
			}

			return state;
		}
    }
}
