/*
 * Unity UI layout group that arranges children in a square grid filling its rect. The side count
 * is the ceiling of the square root of the child count. Each cell gets an equal share of width and
 * height after spacing and padding, and each later row shifts left by rowOffset. All placement
 * happens in the horizontal pass.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
    public class FlexibleGridLayout : LayoutGroup
    {
        public int rows;
        public int columns;
        public float rowOffset;

        public Vector2 cellSize;
        public Vector2 spacing;


        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            float sqrt = Mathf.Sqrt(transform.childCount);

            // Overwrites the public rows and columns on every pass, so inspector values do not
            // last.
            rows = columns = Mathf.CeilToInt(sqrt);

            float parentWidth = rectTransform.rect.width;
            float parentHeight = rectTransform.rect.height;

            // Example: width 300, 3 columns, spacing.x 10, no padding gives 100 - 6.67 = 93.33,
            // and three cells plus two gaps fill 300.
            float cellWidth = ((parentWidth / columns) - ((spacing.x / columns) * (columns - 1)) - ((float)padding.left / columns) - ((float)padding.right / columns));
            float cellHeight = ((parentHeight / rows) - ((spacing.y / rows) * (rows - 1)) - ((float)padding.top / rows) - ((float)padding.bottom / rows));

            cellSize = new Vector2(cellWidth, cellHeight);


            int rowCount, columnCount;


            for (int i = 0; i < rectChildren.Count; i++)
            {
                // rowCount holds the column index and columnCount the row index: with 5 children
                // (3 by 3), child 4 lands in column 1, row 1.
                rowCount = i % columns;
                columnCount = i / rows;

                float xPos = (cellSize.x * rowCount) + (spacing.x * rowCount) - (rowOffset * columnCount) + padding.left;
                float yPos = (cellSize.y * columnCount) + (spacing.y * columnCount) + padding.top;

                var child = rectChildren[i];
                SetChildAlongAxis(child, 0, xPos, cellSize.x);
                SetChildAlongAxis(child, 1, yPos, cellSize.y);
            }
        }

        public override void CalculateLayoutInputVertical()
        {
        }

        public override void SetLayoutHorizontal()
        {
            CalculateLayoutInputHorizontal();
        }

        public override void SetLayoutVertical()
        {
        }

    }
}
