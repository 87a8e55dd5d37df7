/*
 * Shows one contact read-only. BeginShow stores the contact code, loads the Contact with changes
 * disallowed and assigns it as ModelInstance; Show queues that load under the "Contact" key. After
 * each load, a change with an empty property name is raised, which in data binding means every
 * property may have changed, so all the getters are read again. The model-based getters return
 * null or false while no contact is loaded.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ContactDisplayViewModel : ViewModel
    {
        private string _contact;
        public string _contactLabel;

        public override void Dispose()
        {
        }

        public void Show()
        {
            // Reloads using the code already stored in _contact, so BeginShow must have run first
            // for a particular contact to be loaded.
            CommonAppCore.JobQueue.AddJob("ShowContact", s =>
                BeginShow(s, _contact), new System.Action<JobResult>(r => RefreshDerivedProperties()), "Contact");
        }

        public JobResult BeginShow(JobResult jobResult, string contact)
        {
            // BeginShow can also be called directly; it sets _contact, which HasRecord reads,
            // before loading.
            _contact = contact;
            var contactEntity = Contact.GetContact(CommonAppCore.DataConnection, contact);
            SetIsChangingAllowed(false);
            ModelInstance = contactEntity;
            return jobResult;
        }

        public void RefreshFields()
        {
            RefreshDerivedProperties();
        }

        public Contact ModelInstance
        {
            get { return GetValue<Contact>(); }
            set { SetValue(value); }
        }

        public string ContactLabel
        {
            get { return _contactLabel; }
        }

        public string TitleAndFullName
        {
            get
            {
                if (ModelInstance == null) return null;
                // Joins Title and Description with a space and trims the result, so a missing
                // title leaves no leading space. For example, Title "Dr" with Description "Lee"
                // gives "Dr Lee", and a null Title gives "Lee".
                return (ModelInstance.Title + " " + ModelInstance.Description).Trim();
            }
        }

        public string Email
        {
            get
            {
                if (ModelInstance == null) return null;
                return ModelInstance.Email;
            }
            set { }
        }

        public string OfficePhone
        {
            get
            {
                if (ModelInstance == null) return null;
                return ModelInstance.OfficePhone;
            }
            set { }
        }

        public string MobilePhone
        {
            get
            {
                if (ModelInstance == null) return null;
                return ModelInstance.MobilePhone;
            }
            set { }
        }

        public string HomePhone
        {
            get
            {
                if (ModelInstance == null) return null;
                return ModelInstance.HomePhone;
            }
            set { }
        }

        public bool HasRecord
        {
            // Depends on the stored code, not on whether a contact was actually found.
            get { return !string.IsNullOrEmpty(_contact); }
            set { }
        }

        public bool IsOfficePhonePrimary
        {
            get
            {
                if (ModelInstance == null) return false;
                // The three primary-phone flags compare PrimaryPhone with "office", "mobile" and
                // "home". At most one of them is true, and any other value leaves all three false.
                return ModelInstance.PrimaryPhone == "office";
            }
            set { }
        }

        public bool IsMobilePhonePrimary
        {
            get
            {
                if (ModelInstance == null) return false;
                return ModelInstance.PrimaryPhone == "mobile";
            }
            set { }
        }

        public bool IsHomePhonePrimary
        {
            get
            {
                if (ModelInstance == null) return false;
                return ModelInstance.PrimaryPhone == "home";
            }
            set { }
        }

        public bool IsDoNotCallVisible
        {
            get
            {
                if (ModelInstance == null) return false;
                return ModelInstance.DoNotCall;
            }
            set { }
        }

        public bool AreAllPhoneNumbersVisible
        {
            get { return FeatureActive.Instance.IsActive("DisplayAllContactPhoneNumbers"); }
            set { }
        }

        private void RefreshDerivedProperties()
        {
            // An empty name notifies every bound property at once instead of naming each one.
            RaisePropertyChanged(string.Empty);
        }
    }
}
