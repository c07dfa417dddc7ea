/*
 * Builds a storyboard that slides an element left to its parent's left edge and bounces back, and
 * looks up a named storyboard resource.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Garlic
{
    internal static class StoryboardsHelper
    {
        public static Storyboard CreateMoveToLeftStoryBoard(FrameworkElement element, FrameworkElement parent)
        {
            var sb = new Storyboard();

            // The element's offset within the parent; an offset of 120 animates X from 0 to -120
            // and back.
            var topLeft = element.TranslatePoint(new Point(0, 0), parent);

            var animation = new DoubleAnimation(0, -topLeft.X, new Duration(TimeSpan.FromSeconds(2)))
            { AutoReverse = true, EasingFunction = new BounceEase() { Bounces = 1, Bounciness = 4 } };

            // The target is found by name, so a transform named TranslateTransform must exist
            // where the storyboard begins.
            Storyboard.SetTargetName(animation, "TranslateTransform");
            Storyboard.SetTargetProperty(animation, new PropertyPath(TranslateTransform.XProperty));
            sb.Children.Add(animation);

            return sb;
        }

        public static Storyboard GetLookAtMeButtonStoryboard(FrameworkElement caller)
        {
            return (Storyboard)caller.FindResource("LookAtMeButtonStoryBoard");
        }
    }
}
