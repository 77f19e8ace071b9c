/*
 * Virtual editing surface whose defaults are inert. Every field, layout and popup method here
 * returns its input unchanged or does nothing, the icon textures are null, and each selection
 * window invokes its callback with null at once. Only Colorize, ContentColorize and FontSize do
 * real work: they change Unity's immediate-mode GUI state around a callback and then put it back.
 * The two dictionaries map string keys to string arrays. Each field method comes in two overloads,
 * with and without an id, that behave alike.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace Melvorio
{
	public class EditDrawer
	{
		/// <summary>
		/// Fixed short string keys; nothing in this class reads them.
		/// </summary>
		public const string IdDataAnim = "anim";
		public const string IdDataDataFloats = "data_f";
		public const string IdDataDataTimers = "data_t";
		public const string IdDataDataStrings = "data_s";
		public const string IdDataBones = "bone";
		public const string IdDataLocalFX = "lfx";
		public const string IdDataSpawnFX = "spfx";
		public const string IdDataSFX = "sfx";
		public const string IdDataSFXTimelines = "sfxtl";
		public const string IdDataCustomCall = "cc";
		public const string IdDataColor = "col";
		public const string IdDataAtkProp = "atk";
		public const string IdDataAgentBanks = "agb";
		public const string IdDataStageParts = "stag";
		public const string IdDataStates = "stat";

		/// <summary>
		/// Button icon textures, null in this base.
		/// </summary>
		public virtual Texture2D Del { get { return null; } }
		public virtual Texture2D Add { get { return null; } }
		public virtual Texture2D Up { get { return null; } }
		public virtual Texture2D Down { get { return null; } }
		public virtual Texture2D Left { get { return null; } }
		public virtual Texture2D Right { get { return null; } }
		/// <summary>
		/// Hook for marking an object changed; does nothing by default.
		/// </summary>
		public virtual void SetDirty(UnityEngine.Object obj)
		{

		}

		/// <summary>
		/// Both maps start empty and are public, so they are filled from outside this class.
		/// </summary>
		public Dictionary<string, string[]> IdData = new Dictionary<string, string[]>();
		public Dictionary<string, string[]> AgentBankContents = new Dictionary<string, string[]>();

		public virtual void DrawStateAction(StateAction sa)
		{

		}

		/// <summary>
		/// Returns the array untouched and echoes askRemove back as askOut; addAction is never
		/// called.
		/// </summary>
		public virtual StateAction[] DrawReorderableActionArray(StateAction[] arr, int askRemove, out int askOut, Action<StateAction> addAction = null)
		{
			askOut = askRemove;
			return arr;
		}

		/// <summary>
		/// Returns a new default StateAction.
		/// </summary>
		public virtual StateAction PasteAction()
		{
			return new StateAction();
		}

		public virtual void ButtonPopup(string btnName, float width, float height, SizeGenericPopupOnClick onClick, Action<IPopup, Rect> ongui, params GUILayoutOption[] options)
		{

		}

		public virtual void MakePopup(Rect rect, float popupWidth, float popupHeight, Action<IPopup,Rect> ongui)
		{
			
		}

		public virtual void Horizontal(float width, Action<Rect> a, params GUILayoutOption[] options)
		{
			
		}

		public virtual void Vertical(float width, Action<Rect> a, params GUILayoutOption[] options)
		{
			
		}

		/// <summary>
		/// Returns pos unchanged without running a.
		/// </summary>
		public virtual Vector2 Scroll(Vector2 pos, Action a, params GUILayoutOption[] options)
		{
			return pos;
		}

		/// <summary>
		/// Each selection-window default answers at once by invoking onChoice with null, so callers
		/// get null as the choice.
		/// </summary>
		public virtual void OpenSelectActionWindow(Action<StateAction> onChoice, string id)
		{
			onChoice.Invoke(null);
		}

		public virtual void OpenSelectCheckWindow(Action<CheckThing> onChoice, string id)
		{
			onChoice.Invoke(null);
		}

		public virtual void OpenSelectJumpWindow(Action<Jump> onChoice, string id)
		{
			onChoice.Invoke(null);
		}

		public virtual void OpenSelectFloatSourceWindow(Action<FloatSource> onChoice, string id)
		{
			onChoice.Invoke(null);
		}

		public virtual void OpenSelectObjectSourceWindow(Action<ObjectSource> onChoice, string id)
		{
			onChoice.Invoke(null);
		}

		/// <summary>
		/// Saves GUI.color, runs a under color c, then restores the saved color.
		/// </summary>
		public void Colorize(Color c,Action a)
		{
			Color was = GUI.color;
			GUI.color = c;
			a();
			GUI.color = was;
		}

		public void ContentColorize(Color c, Action a)
		{
			Color was = GUI.contentColor;
			GUI.contentColor = c;
			a();
			GUI.contentColor = was;
		}

		/// <summary>
		/// Saves the font sizes of six skin styles and sets all of them to size while a runs. It
		/// then restores each one separately, so styles that differed before keep their own sizes.
		/// </summary>
		public void FontSize(int size, Action a)
		{
			int boxsize = GUI.skin.box.fontSize;
			int buttonsize = GUI.skin.button.fontSize;
			int labelsize = GUI.skin.label.fontSize;
			int scrollviewsize = GUI.skin.scrollView.fontSize;
			int togglesize = GUI.skin.toggle.fontSize;
			int windowsize = GUI.skin.window.fontSize;

			GUI.skin.label.fontSize = GUI.skin.button.fontSize = GUI.skin.box.fontSize = GUI.skin.scrollView.fontSize = GUI.skin.toggle.fontSize = GUI.skin.window.fontSize = size;
			a();

			GUI.skin.box.fontSize = boxsize;
			GUI.skin.button.fontSize = buttonsize;
			GUI.skin.label.fontSize = labelsize;
			GUI.skin.scrollView.fontSize = scrollviewsize;
			GUI.skin.toggle.fontSize = togglesize;
			GUI.skin.window.fontSize = windowsize;
		}

		public virtual void DrawCustomBox(Rect r)
		{

		}

		/// <summary>
		/// Field defaults return the passed value, so value = Field(id, value) leaves it unchanged.
		/// </summary>
		public virtual UnityEngine.Object ObjectField(string id, UnityEngine.Object value, Type type, params GUILayoutOption[] options)
		{
			return value;
		}

		public virtual int IntField(string id, int value, params GUILayoutOption[] options)
		{
			return value;
		}

		public virtual float FloatField(string id, float value, params GUILayoutOption[] options)
		{
			return value;
		}

		public virtual int IntFieldSlidable(string id, int value, params GUILayoutOption[] options)
		{
			return value;
		}

		public virtual float FloatFieldSlidable(string id, float value, params GUILayoutOption[] options)
		{
			return value;
		}

		public virtual string TextField(string id, string text, params GUILayoutOption[] options)
		{
			return text;
		}

		public virtual string TextFieldPick(string id, string text, string IdDataPick, params GUILayoutOption[] options)
		{
			return text;
		}

		public virtual string TextFieldPickArticle(string id, string bank, string article, params GUILayoutOption[] options)
		{
			return article;
		}

		public virtual string TextArea(string id, string text, params GUILayoutOption[] options)
		{
			return text;
		}

		public virtual bool Toggle(string id, bool value)
		{
			return value;
		}

		public virtual System.Enum EnumPopup(string id, System.Enum selected, params GUILayoutOption[] options)
		{
			return selected;
		}

		public virtual System.Enum EnumMask(string id, System.Enum selected, params GUILayoutOption[] options)
		{
			return selected;
		}

		public virtual Vector2 Vector2Field(string id, Vector2 value, bool vertical = false)
		{
			return value;
		}

		public virtual Vector3 Vector3Field(string id, Vector3 value, bool vertical = false)
		{
			return value;
		}


		/// <summary>
		/// Id-less overloads with the same pass-through defaults as those above.
		/// </summary>
		public virtual UnityEngine.Object ObjectField(UnityEngine.Object value, Type type, params GUILayoutOption[] options)
		{
			return value;
		}

		public virtual int IntField(int value, params GUILayoutOption[] options)
		{
			return value;
		}

		public virtual float FloatField(float value, params GUILayoutOption[] options)
		{
			return value;
		}

		public virtual string TextField(string text, params GUILayoutOption[] options)
		{
			return text;
		}

		public virtual string TextFieldPick(string text, string IdDataPick, params GUILayoutOption[] options)
		{
			return text;
		}

		public virtual string TextFieldPickArticle(string bank, string article, params GUILayoutOption[] options)
		{
			return article;
		}

		public virtual string TextArea(string text, params GUILayoutOption[] options)
		{
			return text;
		}

		public virtual bool Toggle(bool value)
		{
			return value;
		}

		public virtual System.Enum EnumPopup(System.Enum selected, params GUILayoutOption[] options)
		{
			return selected;
		}

		public virtual System.Enum EnumMask(System.Enum selected, params GUILayoutOption[] options)
		{
			return selected;
		}

		public virtual Vector2 Vector2Field(Vector2 value, bool vertical = false)
		{
			return value;
		}

		public virtual Vector3 Vector3Field(Vector3 value, bool vertical = false)
		{
			return value;
		}
		/// <summary>
		/// Supplies a popup size on click; the defaults here never call it.
		/// </summary>
		public delegate Vector2 SizeGenericPopupOnClick();
		/// <summary>
		/// Handle given to popup drawing callbacks so they can close their popup.
		/// </summary>
		public interface IPopup
		{
			void ClosePopup();
		}
	}
}
