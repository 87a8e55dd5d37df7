/*
 * Holds the state for choosing a visit report language: the languages offered and the code of the
 * one chosen. The constructor seeds the selection with the caller's current code, then loads the
 * list from Language.GetLanguages(false).
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// A view model used to change the visit report language.
    /// </summary>
    public class ChangeVisitReportLanguageViewModel : DetailViewModel
    {
        #region Public Variable

        #region Languages

        /// <summary>
        /// The list of languages.
        /// </summary>
        public List<Language> Languages
        {
            // Both properties are read and written through the base class's value store by string
            // key, so each key must match the spelling used here.
            get { return GetValue<List<Language>>("Languages"); }
            set { SetNewValue<List<Language>>(value, "Languages"); }
        }

        #endregion

        #region SelectedVisitReportLanguageCode

        /// <summary>
        /// The visit report language.
        /// </summary>
        public string SelectedVisitReportLanguageCode
        {
            get { return GetValue<string>("SelectedVisitReportLanguageCode"); }
            set { SetNewValue<string>(value, "SelectedVisitReportLanguageCode"); }
        }

        #endregion

        #endregion

        #region Constructor

        public ChangeVisitReportLanguageViewModel(string currentLanguageCode)
        {
            // The selection is set before the list exists and is never checked against it, so a
            // code not in Languages stays as given.
            SelectedVisitReportLanguageCode = currentLanguageCode;
            Languages = Language.GetLanguages(false);
        }

        #endregion

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
