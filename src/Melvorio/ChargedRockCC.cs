/*
 * Shows or hides the ChargedGa object, with id 0 showing it and id 1 hiding it; Prepare hides it
 * so the object starts inactive.
 */
using Melvorio;
using UnityEngine;

namespace Melvorio
{
	public class ChargedRockCC : CustomCallMB
	{
		private string[] idarr;
		
		public GameObject ChargedGa;

		public override string[] GetIdArray()
		{
			// The id array is built on first request and the same instance is returned afterward.
			if (idarr == null)
			{
				idarr = new string[]
				{
					"chargedrock_show", 
					"chargedrock_hide"
				};
			}
			return idarr;
		}

		public override void CallIndex(int i, GameAgent agent, GameInstance context)
		{
			switch (i)
			{
				case 0: ShowRock(); break;
				case 1: HideRock(); break;
			}
		}

		public override void Prepare(GameAgent ga)
		{
			HideRock();
		}

		private void ShowRock()
		{
			ChargedGa.SetActive(true);
		}

		private void HideRock()
		{
			ChargedGa.SetActive(false);
		}
	}
}
