/*
 * Defines the MFS_Picture business-data model, XML-serialized with its UUId written as the UUID
 * element, plus a helper that asks the server for one image.
 */
using Dorveren.LN.WebClient.Bde;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.LnConnection;
using Dorveren.MobileX.Common.Sync;
using System;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Dorveren.MobileX.Common.Sync
{
    [XmlType("MFS_Picture")]
    public class ImagesBde : AbstractBDEModel
    {
        private const string IMAGES_BDE = "MFS_Picture";

        public string TableCode { get; set; }
        public string Picture { get; set; }
        [XmlElement("UUID")]
        public string UUId { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>
        /// Fills a fresh model with the table code, image UUID and requested width and height, and
        /// sends it as a show request. Picture is left unset on the request.
        /// </summary>
        public static async Task<LnBdeResponseData<ImagesBde>> RequestImageAsync(string objectName, string imageUUId, int width, int height)
        {
            BDERequestData<ImagesBde> request;
            request = new BDERequestData<ImagesBde>(IMAGES_BDE);
            var imagesBde = new ImagesBde();
            imagesBde.TableCode = objectName;
            imagesBde.UUId = imageUUId;
            imagesBde.Width = width;
            imagesBde.Height = height;
            request.BdeModel = imagesBde;

            return await CommonAppCore.LnWebConnection.ExecuteShowAsync(request);
        }
    }
}
