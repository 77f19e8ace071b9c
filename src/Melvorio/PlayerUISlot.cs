using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
	/// <summary>
	/// One player's panel of the match overlay: holder and portrait, damage, stock hearts and the
	/// online input buffer. It fades while a fighter stands behind it.
	/// </summary>
	public class PlayerUISlot : MonoBehaviour
	{
		[SerializeField]
		private Image holder;
		[SerializeField]
		private SetSlotPortrait portrait;
		[SerializeField]
		private TMP_Text playerText;
		[SerializeField]
		private TMP_Text damageText;
		/// <summary>
		/// Damage colour over damage scaled by weight: 0 at no damage, 1 at dangerDamage for a
		/// fighter of weight 100.
		/// </summary>
		[SerializeField]
		private Gradient damageColor;
		[SerializeField]
		private float dangerDamage = 150f;
		[SerializeField]
		private GameObject stocksParent;
		[SerializeField]
		private Image[] stocks;
		[SerializeField]
		private PlayerUIOnlineBuffer onlineBuffer;
		[SerializeField]
		private Graphic[] fadeGraphics;
		[SerializeField]
		private float hiddenAlpha = 0.35f;
		[SerializeField]
		private float fadeSpeed = 4f;

		private int shownDamage = -1;
		private float alpha = 1f;
		private Vector3[] corners = new Vector3[4];

		public void Activate(CharacterMetaData character, GameSetup.PlayerSetting ps, int slot, GameModeSetup.Mode mode, Sprite holderSprite, Sprite heartSprite)
		{
			gameObject.SetActive(true);
			holder.sprite = holderSprite;
			foreach (var stock in stocks)
			{
				stock.sprite = heartSprite;
			}
			playerText.text = "P" + slot;
			var skin = character.skins[Mathf.Max(0, character.GetSkinIndex(ps.skinId))];
			portrait.SetResourceTexture(skin.resMiniPortraits[ps.colorIndex]);
			onlineBuffer.gameObject.SetActive(false);
			shownDamage = -1;
			UpdateDamage(0, 100f);
		}

		public void Deactivate()
		{
			gameObject.SetActive(false);
		}

		public void DisableStocks()
		{
			stocksParent.SetActive(false);
		}

		public void UpdateDamage(int damage, float weight)
		{
			if (damage == shownDamage)
			{
				return;
			}
			shownDamage = damage;
			damageText.text = damage + "%";
			damageText.color = damageColor.Evaluate(Mathf.Clamp01(damage * (100f / weight) / dangerDamage));
		}

		public void UpdateStocks(int count)
		{
			for (int i = 0; i < stocks.Length; i++)
			{
				stocks[i].gameObject.SetActive(i < count);
			}
		}

		/// <summary>
		/// Fades toward hiddenAlpha while any of the first count screen points lies inside the
		/// panel's screen rect, and back to opaque otherwise.
		/// </summary>
		public void AnimateTransparency(int count, Vector2[] points, Camera uicam)
		{
			((RectTransform)transform).GetWorldCorners(corners);
			Vector2 min = uicam.WorldToScreenPoint(corners[0]);
			Vector2 max = uicam.WorldToScreenPoint(corners[2]);
			bool covered = false;
			for (int i = 0; i < count && !covered; i++)
			{
				var p = points[i];
				covered = p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y;
			}
			alpha = Mathf.MoveTowards(alpha, covered ? hiddenAlpha : 1f, fadeSpeed * Time.deltaTime);
			foreach (var g in fadeGraphics)
			{
				var c = g.color;
				c.a = alpha;
				g.color = c;
			}
		}

		public void SetOnlineBuffer(int range, uint fullFrames)
		{
			onlineBuffer.gameObject.SetActive(true);
			onlineBuffer.SetBuffer(range, fullFrames);
		}
	}
}
