/*
 * Presents a large data source as an observable collection loaded in pages of 100 rows through two
 * caller-supplied delegates: one fetches a row range under the current view filter, and the other
 * finds a value's absolute position. Reload and IncludeItem discard the loaded pages and start an
 * Initial load around a position. ItemInView, which the view calls as rows appear, requests the
 * adjacent page when a page's first or last row is shown. AddPage fetches on a background task
 * under _pageLock, records each page in a number-sorted set, then updates the collection on the
 * main thread and raises PagesChanged. Until the delegates are set, nothing loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// A generic PagedList that implements IPagedList.
/// 
/// Important: when using this PagedList, you always need to call ItemInView() when an item of the list is shown in the UI.
/// For instance, implement this in the ItemDataTemplate.BindingContext fuction or in the ListView ItemAppearing function.
/// </summary>

namespace Dorveren.MobileX.Common
{
	/// <summary>
	/// Carries the change kind and the row tied to it: the row whose appearance triggered the load,
	/// the row at the requested start position for an Initial load, or null.
	/// </summary>
	public class PagesChangedEventArgs : EventArgs
	{
		public PagesChangeAction Action;
		public object ConnectingItem;

		public PagesChangedEventArgs(PagesChangeAction action, object connectingItem)
		{
			Action = action;
			ConnectingItem = connectingItem;
		}
	}

	public class PagedList<T> : NotificationClass, IPagedList where T : class
	{
		public event EventHandler<PagesChangedEventArgs> PagesChanged;

		public delegate List<T> GetListItems(int skip, int limit, object viewFilter);
		public delegate int GetItemPosition(object value, object viewFilter);

		private GetListItems _getListItems;
		private GetItemPosition _getItemPosition;

		/// <summary>
		/// Page size; positions map to pages by integer division by this value.
		/// </summary>
		private int _limit = 100;
		private SortedSet<Page> _pages = new SortedSet<Page>(new PageComparer());
		private ObservableCollection<T> _listItems = new ObservableCollection<T>();
		private object _viewFilter;

		/// <summary>
		/// Guards _pages and is taken by Reload, IncludeItem, the background load and the lookup
		/// helpers; lock is re-entrant, so the helpers can take it again inside AddPage's lock.
		/// </summary>
		private object _pageLock = new object();

		protected PagedList()
		{
		}

		//For when the getListItems and the getItemPosition need to be initialized after instantiation (for instance when the PagedList contains a generic filter)
		protected void SetDataDelegates(GetListItems getListItems, GetItemPosition getItemPosition)
		{
			_getListItems = getListItems;
			_getItemPosition = getItemPosition;
		}

		public PagedList(GetListItems getListItems, GetItemPosition getItemPosition)
		{
			_getListItems = getListItems;
			_getItemPosition = getItemPosition;
		}

		public object Collection => _listItems;

		//set startValue to null to start at the first page
		public void Reload(object startValue = null)
		{
			// Clearing _pages lets the queued load refetch pages already shown; the collection
			// itself is cleared later, on the main thread.
			lock (_pageLock)
			{
				_pages.Clear();

				if (startValue != null)
				{
					var startPosition = _getItemPosition?.Invoke(startValue, _viewFilter) ?? -1;
					// A start value whose position cannot be found falls back to the first page.
					if (startPosition < 0)
					{
						AddPage(0, PagesChangeAction.Initial);
						return;
					}

					// Example: position 250 gives page 2 and offset 50; the Initial load then
					// fetches pages 1, 2 and 3 (rows 100–399) and reports row 50 of page 2 as the
					// trigger.
					var startPage = CalculateItemPage(startPosition);
					var startPagePosition = CalculateItemPagePosition(startPage, startPosition);
					AddPage(startPage, PagesChangeAction.Initial, null, startPagePosition);
				}
				else
				{
					AddPage(0, PagesChangeAction.Initial);
				}
			}
		}

		public void ItemInView(object item)
		{
			var element = item as T;
			if (element == null)
			{
				return;
			}

			// Rows that are not of type T, or not in any loaded page, are ignored.
			var itemPage = ItemPage(element);
			if (itemPage == null)
			{
				return;
			}
			var itemPagePosition = ItemPagePosition(itemPage, element);
			if (itemPagePosition < 0)
			{
				return;
			}

			//Preload next/previous page
			if (itemPagePosition == 0 && !PageExists(itemPage.Number + 1))
			{
				// Repeated calls are harmless, because AddPage checks PageExists again inside the
				// lock before fetching.
				AddPage(itemPage.Number + 1, PagesChangeAction.AddedAfter, triggerItem: element);
			}
			else if (itemPagePosition == _limit - 1 && itemPage.Number > 0 && !PageExists(itemPage.Number - 1))
			{
				AddPage(itemPage.Number - 1, PagesChangeAction.AddedBefore, triggerItem: element);
			}
		}

		/// <summary>
		/// Does nothing when the value's page is already loaded; otherwise it discards every page
		/// and reloads around the value, which becomes the trigger item.
		/// </summary>
		public void IncludeItem(object value)
		{
			if (value == null)
			{
				return;
			}

			var position = _getItemPosition?.Invoke(value, _viewFilter) ?? -1;
			if (position < 0)
			{
				return;
			}

			var page = CalculateItemPage(position);
			var pagePosition = CalculateItemPagePosition(page, position);
			if (!PageExists(page))
			{
				lock (_pageLock)
				{
					_pages.Clear();
					AddPage(page, PagesChangeAction.Initial, null, pagePosition);
				}
			}
		}

		/// <summary>
		/// Only stores the filter and does not reload; later fetches use it.
		/// </summary>
		public void SetViewFilter(object viewFilter)
		{
			_viewFilter = viewFilter;
		}

		/// <summary>
		/// Returns at once; the fetch, page bookkeeping and collection update happen later, so a
		/// caller cannot assume the page exists on return.
		/// </summary>
		private void AddPage(int pageNumber, PagesChangeAction action, T triggerItem = null, int triggerPagePosition = -1)
		{
			Task.Run(() =>
			{
				lock (_pageLock)
				{
					// Checked again inside the lock because several requests for the same page may
					// be queued.
					if (PageExists(pageNumber))
					{
						return;
					}

					var pageList = _getListItems?.Invoke(pageNumber * _limit, _limit, _viewFilter);
					// A null result records no page and raises no event, so the page can be
					// requested again.
					if (pageList == null)
					{
						return;
					}

					// Example: with pages 2 and 3 loaded, adding page 4 counts two earlier pages
					// and gives index 200; each earlier page is taken to hold exactly _limit rows.
					int insertIndex = 0;
					foreach (var page in _pages)
					{
						if (page.Number < pageNumber)
						{
							insertIndex++;
						}
					}
					insertIndex *= _limit;

					var requestedPage = new Page
					{
						Number = pageNumber,
						Items = pageList
					};

					_pages.Add(requestedPage);

					// Without an explicit trigger, the row at triggerPagePosition becomes the
					// trigger if the page has that many rows.
					if (triggerItem == null)
					{
						if (triggerPagePosition > -1 && requestedPage.Items.Count > triggerPagePosition)
						{
							triggerItem = requestedPage.Items[triggerPagePosition];
						}
					}

					// The neighbouring pages are fetched in the same pass and merged into
					// pageList, previous page first, so the cleared collection is refilled in a
					// single main-thread update.
					if (action == PagesChangeAction.Initial) // preload extra pages
					{
						if (!PageExists(pageNumber - 1) && pageNumber > 0)
						{
							var newPageNumber = pageNumber - 1;
							var newPageList = _getListItems?.Invoke(newPageNumber * _limit, _limit, _viewFilter);
							if (newPageList != null)
							{
								var newPage = new Page
								{
									Number = newPageNumber,
									Items = newPageList
								};
								_pages.Add(newPage);
								List<T> combinedPageList = new List<T>(newPageList);
								combinedPageList.AddRange(pageList);
								pageList = combinedPageList;
							}
						}
						if (!PageExists(pageNumber + 1))
						{
							var newPageNumber = pageNumber + 1;
							var newPageList = _getListItems?.Invoke(newPageNumber * _limit, _limit, _viewFilter);
							if (newPageList != null)
							{
								var newPage = new Page
								{
									Number = newPageNumber,
									Items = newPageList
								};
								_pages.Add(newPage);
								List<T> combinedPageList = new List<T>(pageList);
								combinedPageList.AddRange(newPageList);
								pageList = combinedPageList;
							}
						}
					}

					// Uses the captured pageList and insertIndex after _pages is already updated;
					// the collection is changed only on the main thread.
					MainThreadHelper.InvokeOnMainThread(() =>
					{
						if (action == PagesChangeAction.Initial)
						{
							_listItems.Clear();
						}
						// For Initial the collection was cleared just above, so an empty result
						// leaves it empty and raises no PagesChanged.
						if (pageList.Count == 0)
						{
							return;
						}
						if (action == PagesChangeAction.AddedBefore)
						{
							//Insert the rows in reverse order at the same index, so they end up in their original order
							for (int i = pageList.Count - 1; i >= 0; i--)
							{
								_listItems.Insert(insertIndex, pageList[i]);
							}
						}
						else
						{
							foreach (var element in pageList)
							{
								// Appends while the index is past the end of the collection;
								// otherwise it inserts before the later rows.
								if (_listItems.Count <= insertIndex)
								{
									_listItems.Add(element);
								}
								else
								{
									_listItems.Insert(insertIndex, element);
								}
								insertIndex++;
							}
						}

						PagesChanged?.Invoke(this, new PagesChangedEventArgs(action, triggerItem));
					});
				}
			});
		}

		private int CalculateItemPage(int itemPosition)
		{
			// Positions here are non-negative and the division is integer, so 250 gives 2 and 99
			// gives 0.
			return (int)Math.Floor((double)(itemPosition / _limit));
		}

		private int CalculateItemPagePosition(int itemPage, int itemPosition)
		{
			// Offset within the page: position 250 on page 2 gives 50.
			return itemPosition - (itemPage * _limit);
		}

		private bool PageExists(int pageNumber)
		{
			lock (_pageLock)
			{
				foreach (var page in _pages)
				{
					if (page.Number == pageNumber)
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Linear search using the items' Equals; the first loaded page that contains the item is
		/// returned.
		/// </summary>
		private Page ItemPage(T item)
		{
			lock (_pageLock)
			{
				foreach (var page in _pages)
				{
					if (page.Items.Contains(item))
					{
						return page;
					}
				}
				return null;
			}
		}

		private int ItemPagePosition(Page page, T item)
		{
			return page.Items.IndexOf(item);
		}

		private class Page
		{
			public int Number;
			public List<T> Items;
		}

		private class PageComparer : IComparer<Page>
		{
			/// <summary>
			/// Pages with equal numbers compare as 0, so SortedSet rejects a second page with the
			/// same number.
			/// </summary>
			public int Compare(Page x, Page y)
			{
				int xPageNumber = x.Number;
				int yPageNumber = y.Number;

				if (xPageNumber < yPageNumber)
				{
					return -1;
				}
				else if (xPageNumber == yPageNumber)
				{
					return 0;
				}
				else if (xPageNumber > yPageNumber)
				{
					return 1;
				}
				return 0;
			}
		}
	}
}
