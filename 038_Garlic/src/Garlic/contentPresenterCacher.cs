/*
 * Keeps one ContentPresenter per selected content object inside an ItemsControl and switches
 * between them by visibility, so revisiting an item shows its existing presenter instead of
 * building a new one.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Garlic
{
	public class ContentPresenterCacher
	{
		ItemsControl ItemsControl;
		public ContentPresenter SelectedItem { get; private set; }

		/// <summary>
		/// Keyed by the content object itself, using its equality; presenters stay here and in the
		/// ItemsControl until ClearCacheAndItemsControl.
		/// </summary>
		readonly Dictionary<object, ContentPresenter> _cachedPages = new Dictionary<object, ContentPresenter>();

		public ContentPresenterCacher(ItemsControl itemControl)
		{
			ItemsControl = itemControl;
		}

		/// <summary>
		/// Switching from A to B collapses A's presenter, creates and adds B's on first use and
		/// shows it; a null newValue only hides the old one and clears SelectedItem.
		/// </summary>
		public void HandleSelectedItemChangedEvent(object oldValue, object newValue)
		{
			ContentPresenter oldPresenter = null;
			if (oldValue != null)
				_cachedPages.TryGetValue(oldValue, out oldPresenter);

			if (oldPresenter != null)
				oldPresenter.Visibility = Visibility.Collapsed;

			if (newValue == null)
			{
				SelectedItem = null;
				return;
			}

			ContentPresenter selectedTabPresenter;
			_cachedPages.TryGetValue(newValue, out selectedTabPresenter);
			if (selectedTabPresenter == null)
			{
				selectedTabPresenter = new ContentPresenter { Content = newValue };
				_cachedPages[newValue] = selectedTabPresenter;
			}

			// The contains check keeps a cached presenter from being added twice.
			if (!ItemsControl.Items.Contains(selectedTabPresenter))
				ItemsControl.Items.Add(selectedTabPresenter);

			selectedTabPresenter.Visibility = Visibility.Visible;
			SelectedItem = selectedTabPresenter;
		}

		public void ClearCacheAndItemsControl()
		{
			_cachedPages.Clear();
			ItemsControl.Items.Clear();
		}
	}
}
