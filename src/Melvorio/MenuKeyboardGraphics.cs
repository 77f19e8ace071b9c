/*
 * Serialized asset that supplies keyboard textures for menu prompts. It holds fixed textures for
 * the standard menu buttons and per-key textures looked up by a key name string. The per-key
 * lookup parses the name into a KeyCode and searches a dictionary built on first use from
 * generatedtextures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	public class MenuKeyboardGraphics : ScriptableObject
	{
		public Texture2D texDefault;

		public Texture2D controllerAppearance;

		public MenuButtonGraphics.MenuButtonTextures menu;

		// all individual keycodes that are being used for this project are stored here, duplicates are ok here
		[Serializable]
		public struct KeyCodeTex
		{
			public KeyCode key;
			public Texture2D tex;
			public KeyCodeTex( KeyCode kc, Texture2D t )
			{
				key = kc;
				tex = t;
			}
		}
		/// <summary>
		/// Edited list of key and texture pairs, read once into findTex, so entries changed after
		/// the first successful lookup are not seen.
		/// </summary>
		public KeyCodeTex[] generatedtextures;

		/// <summary>
		/// Lazily built cache; null until GetSpecificButton first parses a valid key name.
		/// </summary>
		private Dictionary<KeyCode,Texture2D> findTex = null;

		public Texture2D GetButton( MenuButtonGraphics.RequestButton btn )
		{
			switch ( btn )
			{
			case MenuButtonGraphics.RequestButton.controller:	return controllerAppearance;
			case MenuButtonGraphics.RequestButton.dpad:			return menu.MenuDpad;
			case MenuButtonGraphics.RequestButton.yes:			return menu.MenuYes;
			case MenuButtonGraphics.RequestButton.no:			return menu.MenuNo;
			case MenuButtonGraphics.RequestButton.start:		return menu.MenuStart;
			case MenuButtonGraphics.RequestButton.opt0:			return menu.MenuOpt0;
			case MenuButtonGraphics.RequestButton.opt1:			return menu.MenuOpt1;
			case MenuButtonGraphics.RequestButton.opt2:			return menu.MenuOpt2;
			case MenuButtonGraphics.RequestButton.opt3:			return menu.MenuOpt3;
			}
			// nothing fitting
			return texDefault;
		}

		/// <summary>
		/// Enum.TryParse here matches member names case-sensitively and also accepts numeric
		/// strings. On a duplicate key in the list the last pair wins, because the indexer
		/// overwrites. An unparsable name or an unmapped key gives texDefault.
		/// </summary>
		public Texture2D GetSpecificButton( string id )
		{
			KeyCode kc;
			if ( Enum.TryParse( id, out kc ) )
			{
				if ( findTex == null )
				{
					findTex = new Dictionary<KeyCode, Texture2D>( generatedtextures.Length );
					for ( int i = 0; i < generatedtextures.Length; ++i )
					{
						var elem = generatedtextures[ i ];
						findTex[ elem.key ] = elem.tex;
					}
				}
				Texture2D tex;
				if ( findTex.TryGetValue( kc, out tex ) )
					return tex;
			}
			return texDefault;
		}
	}
}
