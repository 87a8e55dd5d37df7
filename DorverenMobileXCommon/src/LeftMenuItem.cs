namespace Dorveren.MobileX.Common
{
	/// <summary>
	/// Menu entry for the left-side navigation; the two-argument constructor leaves TitleText null,
	/// so callers needing a page title use the three-argument form.
	/// </summary>
	public class LeftMenuItem
	{
		public LeftMenuItem() { }
		public LeftMenuItem(string key, string text) : this() { Key = key; Text = text; }

		public LeftMenuItem(string key, string menuText, string titleText) : this()
		{
			Key = key;
			Text = menuText;
			TitleText = titleText;
		}

		// This is the key assigned to the LeftMenuItem and would be a query parameter of v=n
		public string Key { get; set; }

		// The label of the menu item
		public string Text { get; set; }

		// The title to be shown for the page
		public string TitleText { get; set; }
	}
}
