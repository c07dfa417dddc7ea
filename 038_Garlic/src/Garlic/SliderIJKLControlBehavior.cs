/*
 * Lets J and L move an attached slider down or up by one step, with Shift choosing the large step,
 * and clamps the result to the slider's range.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace Garlic
{
    public class SliderIJKLControlBehavior : Behavior<Slider>
    {

        protected override void OnAttached()
        {
            base.AssociatedObject.PreviewKeyDown += AssociatedObject_PreviewKeyDown;
        }

        private void AssociatedObject_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Slider slider = (Slider)sender;

            bool? direction = null;
            // With either Alt held, the key passes through untouched and is not marked handled.
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                return;

            if (e.Key == Key.J)
                direction = false;
            if (e.Key == Key.L)
                direction = true;

            if (!direction.HasValue)
                return;

            bool hasShift = Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftShift);

            double oldValue = slider.Value;
            double change = hasShift ? slider.LargeChange : slider.SmallChange;

            // Example: Value 5 and SmallChange 1, J gives 4; with Shift, LargeChange 10 and L, it
            // gives 15.
            double newValue = oldValue + (direction.Value ? 1 : -1) * change;

            // Keeps the value within Minimum and Maximum, so 15 with Maximum 10 becomes 10.
            newValue = Math.Max(slider.Minimum, newValue);
            newValue = Math.Min(slider.Maximum, newValue);

            // SetCurrentValue leaves any binding on Value in place.
            slider.SetCurrentValue(Slider.ValueProperty, newValue);
            // Marking the preview event handled keeps the slider's own key handling from also
            // acting on J or L.
            e.Handled = true;
        }

        protected override void OnDetaching()
        {
            base.AssociatedObject.PreviewKeyDown -= AssociatedObject_PreviewKeyDown;
        }
    }
}
