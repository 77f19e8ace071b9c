/*
 * Fills a details panel for one replay header. For each of the four player slots it shows a
 * portrait and lists the character id and online name, then shows the stage portrait, the stage id
 * and the recorded frame count. Characters, skins and stages are looked up by id in the given
 * metadata, and a missing match hides the matching portrait instead of failing.
 */
using System.Text;
using UnityEngine;

namespace Melvorio
{
    public class TestReplaysView : MonoBehaviour
    {
        public TextMesh characterIds;
        public TextMesh onlineNames;
        public TextMesh stage;
        public TextMesh time;
		public TestingPortrait[] portraits;
		public TestingPortrait stageportrait;
		
		public void VisualizeReplay(ReplayData.ReplaySaveHeader header, GameMetaData gmd)
		{
			StringBuilder cNames = new StringBuilder(); // Compose a list of all character names for the text
			StringBuilder oNames = new StringBuilder(); // Compose a list of all authentication names for the text
			string[] onlineNames = new string[4]; // Temporary holder to deserialize the online names from the save
			header.SetOnlineNames(onlineNames);

			for (int i = 0; i < 4; i++)
			{
				ReplayData.PlayerSetup fetchSetup;
				// The header stores its players as four separate fields, so the slot index is
				// mapped to a field here; any index past 2 reads player3.
				switch (i)
				{
					case 0: fetchSetup = header.player0; break;
					case 1: fetchSetup = header.player1; break;
					case 2: fetchSetup = header.player2; break;
					default: fetchSetup = header.player3; break;
				}

				ReplayData.PlayerSetup setup = fetchSetup;

				if (setup.active)
				{
					// Find the character and skin data in GMD
					string cid = setup.CharacterID;
					string sid = setup.SkinID;

					CharacterMetaData cd = null;
					CharacterMetaData.CharacterSkinMetaData skin = null;
					for (int j = 0; j < gmd.characterMetas.Length; j++)
					{
						if (gmd.characterMetas[j].id == cid)
						{
							cd = gmd.characterMetas[j];
							for (int k = 0; k < cd.skins.Length; k++)
							{
								if (cd.skins[k].id == sid)
								{
									skin = cd.skins[k];
									break;
								}
							}
							break;
						}
					}

					// Showing the left-side portraits
					bool found = cd != null && skin != null;
					if (found)
					{
						portraits[i].gameObject.SetActive(true);
						// The color index wraps over the available portraits; for example, color 5
						// with 4 portraits uses portrait 1.
						portraits[i].SetResourceTexture(skin.resPortraits[setup.color % skin.resPortraits.Length]);
					}
					else
					{
						portraits[i].gameObject.SetActive(false);
					}

					// Write out the set specs in the texts
					oNames.AppendLine(onlineNames[i]);
					cNames.AppendLine(setup.CharacterID);
				}
				else
				{
					portraits[i].gameObject.SetActive(false);
					// Inactive slots still add an empty line so each text row stays aligned with
					// its slot.
					oNames.AppendLine();
					cNames.AppendLine();
				}
			}
			
			string stageID = header.stage.StageID;
			StageMetaData sd = null;
			for (int j = 0; j < gmd.stageMetas.Length; j++)
			{
				if (gmd.stageMetas[j].id == stageID)
				{
					sd = gmd.stageMetas[j];
					break;
				}
			}
			
			bool stagefound = sd != null;
			if (stagefound)
			{
				stageportrait.gameObject.SetActive(true);
				stageportrait.SetResourceTexture(sd.resPortrait);
			}
			else
			{
				stageportrait.gameObject.SetActive(false);
			}

			characterIds.text = cNames.ToString();
			this.onlineNames.text = oNames.ToString(); 
			// Online names are always listed, but the text is shown only when the replay was
			// recorded online.
			this.onlineNames.gameObject.SetActive(header.online);
			stage.text = stageID;
			time.text = header.framesPlayed + " frames";
		}
    }
}
