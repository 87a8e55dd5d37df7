/*
 * Forces upper-case text in an EditText while the effect is attached. OnAttached saves the current
 * input type and a copy of the filters, switches the keyboard to capital characters and appends an
 * all-caps filter to the existing ones. OnDetached puts both saved values back, so it relies on
 * OnAttached having run first.
 */
using Android.Runtime;
using Android.Text;
using Android.Widget;
using Dorveren.MobileX.MobileService.Droid.Effects;
using System.Linq;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ResolutionGroupName("Dorveren")]
[assembly: Xamarin.Forms.ExportEffect(typeof(EntryCapitalizeKeyboard), "EntryCapitalizeKeyboardEffect")]
namespace Dorveren.MobileX.MobileService.Droid.Effects
{
	[Preserve(AllMembers = true)]
	public class EntryCapitalizeKeyboard : PlatformEffect
	{
		private InputTypes _oldInputType;
		private IInputFilter[] _oldFilters;

		protected override void OnAttached()
		{
			var editText = Control as EditText;
			if (editText == null) return;

			_oldInputType = editText.InputType;
			_oldFilters = editText.GetFilters().ToArray();
			// The keyboard flag only asks for capitals; the appended filter also upper-cases
			// lower-case text that still arrives.
			editText.SetRawInputType(InputTypes.ClassText | InputTypes.TextFlagCapCharacters);
			var filters = _oldFilters.ToList();
			filters.Add(new InputFilterAllCaps());
			editText.SetFilters(filters.ToArray());
		}

		protected override void OnDetached()
		{
			var editText = Control as EditText;
			if (editText == null) return;

			editText.SetRawInputType(_oldInputType);
			editText.SetFilters(_oldFilters);
		}
	}
}
