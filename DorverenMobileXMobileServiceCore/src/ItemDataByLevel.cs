/*
 * Collects one item's office-level, site-level and business-partner-level records into a single
 * object, fetching each one once when the object is built.
 */
using Dorveren.MobileX.MobileService.Core.Entities;
using System;

namespace Dorveren.MobileX.MobileService.Core
{
    public class ItemDataByLevel
    {
        /// <summary>
        /// item must not be null, because item.Code is read for every lookup below.
        /// </summary>
        public ItemDataByLevel(Item item, string soldToBusinessPartner, string shipToBusinessPartner, string office, string site, DateTime? searchDate)
        {
            Item = item;
            // The office and site lookups take no search date. The three business partner lookups
            // below also pass both partner codes and searchDate.
            Office = ItemByOfficeOrSite.GetItemByOffice(item.Code, office);
            Site = ItemByOfficeOrSite.GetItemBySite(item.Code, site);
            BusinessPartner = ItemByBusinessPartner.GetItemByBusinessPartner(item.Code, soldToBusinessPartner, shipToBusinessPartner, searchDate);
            BusinessPartnerByOffice = ItemByBusinessPartnerByOfficeOrSite.GetItemByBusinessPartnerAndOffice(item.Code, soldToBusinessPartner, shipToBusinessPartner, office, searchDate);
            BusinessPartnerBySite = ItemByBusinessPartnerByOfficeOrSite.GetItemByBusinessPartnerAndSite(item.Code, soldToBusinessPartner, shipToBusinessPartner, site, searchDate);
        }

        public Item Item { get; set; }
        public ItemByOfficeOrSite Office { get; set; }
        public ItemByOfficeOrSite Site { get; set; }
        public ItemByBusinessPartner BusinessPartner { get; set; }
        public ItemByBusinessPartnerByOfficeOrSite BusinessPartnerByOffice { get; set; }
        public ItemByBusinessPartnerByOfficeOrSite BusinessPartnerBySite { get; set; }
    }
}
