/*
 * Lays out children in a grid in which every child gets a cell of the same size. SizeItems builds
 * candidate grid shapes from the child count, picks the one whose cell shape is closest to
 * ChildTargetRatio, and places one child per cell, wrapping after each line. MeasureOverride calls
 * it to measure the children and ArrangeOverride calls it to arrange them in the same cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Garlic.WpfExtensions
{
    class EvenChildrenPanel : Panel
    {
        private double _ChildTargetRatio { get; set; } = 1d;

        public double ChildTargetRatio
        {
            get { return _ChildTargetRatio; }
            set
            {
                // Non-positive values are ignored, so the ratio used for scoring in SizeItems
                // stays positive.
                if (value <= 0) return;
                _ChildTargetRatio = value;
            }
        }

        public Orientation Orientation { get; set; }

        /// <summary>
        /// Children are first measured with the full available size. Their largest desired width
        /// and height, capped by the available size, becomes the area the grid is measured in. The
        /// panel itself reports a desired size of zero.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            Size maxChildDesiredSize = new Size();
            foreach (UIElement child in this.InternalChildren)
            {
                child.Measure(availableSize);
                maxChildDesiredSize.Height = Math.Max(child.DesiredSize.Height, maxChildDesiredSize.Height);
                maxChildDesiredSize.Width = Math.Max(child.DesiredSize.Width, maxChildDesiredSize.Width);
            }
            // I assume I can use this, since the parent should atleast give this to us.
            var maxComputedDesiredSize = new Size(Math.Min(availableSize.Width, maxChildDesiredSize.Width), Math.Min(availableSize.Height, maxChildDesiredSize.Height));
            SizeItems(maxComputedDesiredSize, true);
            return new Size(0, 0);
        }

        /// <summary>
        /// Lists divisors from 1 up to ceil(√n); for 6 these are 1, 2 and 3, and GenerateDivisors
        /// pairs each with its co-divisor both ways round.
        /// </summary>
        private static List<int> GetDivisors(int n)
        {
            return Enumerable.Range(1, (int)Math.Ceiling(Math.Sqrt(n))).Where(d => n % d == 0).ToList();
        }

        private static bool IsPrime(int n, int k)
        {
            return k * k > n || (n % k != 0 && IsPrime(n, k + 2));
        }

        private static bool IsPrime(int n)
        {
            if (n < 2) return false;
            if (n == 2) return true;
            if (n % 2 == 0) return false;
            return IsPrime(n, 3);
        }

        private void SizeItems(Size finalSize, bool isMeasureRound)
        {
            int n = this.InternalChildren.Count;
            int nextOrThisNonPrime = n;
            // A prime count above 2 only divides into single lines, so the next number is used
            // instead; 5 children get 6 cells.
            if (n > 2 && IsPrime(n))
            {
                nextOrThisNonPrime = n + 1;
            }

            // Candidate counts start at this number and cover 20% of it, rounded; for 1 or 2
            // children that is zero counts, leaving only the single-line pairs added next.
            var rows_and_collumns = Enumerable.Range(nextOrThisNonPrime, (int)Math.Round(nextOrThisNonPrime * 0.2)).ToList().
                SelectMany(d => GenerateDivisors(d)).ToList();

            rows_and_collumns.Add(Tuple.Create(1, n));
            rows_and_collumns.Add(Tuple.Create(n, 1)); // Then its just a single line.

            // Item1 divides the width and Item2 the height. Each cell's width/height is compared
            // with ChildTargetRatio, folded so that overshoot and undershoot score alike, and the
            // first lowest score wins. With 5 children in 300×200 and a ratio of 1, the pair (3,
            // 2) gives 100×100 cells and a score of 1, which beats (2, 3) at 2.25.
            var allRatios = rows_and_collumns.Select(d => (ChildTargetRatio / ((finalSize.Width / d.Item1) / (finalSize.Height / d.Item2)))).Select(d => (d < 1 ? 1 / d : d)).ToList();
            var smallestRatioIndex = allRatios.IndexOf(allRatios.Min());

            var tuple = rows_and_collumns[smallestRatioIndex];

            var rows = tuple.Item1;
            var columns = tuple.Item2;

            Point pt = new Point();

            var itemCounter = 1;
            var isHorizontal = this.Orientation == Orientation.Horizontal;
            // Horizontal layout moves along X and starts a new line lower down after every rows
            // items; vertical layout moves down and starts a new column after every columns items.
            var cnt = isHorizontal ? rows : columns;

            foreach (UIElement child in this.InternalChildren)
            {
                Point pt1 = new Point(pt.X, pt.Y);
                Point pt2 = new Point(pt.X, pt.Y);
                pt2.Offset(finalSize.Width / rows, finalSize.Height / columns);
                if (itemCounter % cnt == 0)
                {
                    pt = isHorizontal ? new Point(0, pt2.Y) : new Point(pt2.X, 0);
                }
                else
                {
                    pt = isHorizontal ? new Point(pt2.X, pt1.Y) : new Point(pt1.X, pt2.Y);
                }

                if (isMeasureRound) child.Measure((new Rect(pt1, pt2)).Size);
                else child.Arrange(new Rect(pt1, pt2));

                itemCounter++;
            }
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            SizeItems(finalSize, false);
            return finalSize;
        }

        private static List<Tuple<int, int>> GenerateDivisors(int nextOrThisNonPrime)
        {
            return GetDivisors(nextOrThisNonPrime).SelectMany(d => new List<Tuple<int, int>>()
            {
                Tuple.Create(d, nextOrThisNonPrime / d), Tuple.Create<int, int>(nextOrThisNonPrime / d, d)
            }).ToList();
        }
    }
}
