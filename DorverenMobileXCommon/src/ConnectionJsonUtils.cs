/*
 * Reads connection properties JSON in one of two shapes and extracts its base URL, environment and
 * format. Text with a pu member is treated as the ION API shape, whose URL is iu. Otherwise, text
 * with lnui uses lnui as the URL and env as the environment. Each public method parses the text
 * again through ReadJsonObject, so no state is shared and the calls can come in any order.
 */
using Dorveren.MobileX.Common.Models;
using Newtonsoft.Json;
using System;

namespace Dorveren.MobileX.Common
{
    public class ConnectionJsonUtils
    {
        /// <summary>
        /// On null or empty text, returns false and leaves the model untouched. The model is
        /// cleared only when parsing fails. Parsed JSON that has neither pu nor lnui still returns
        /// true and changes nothing.
        /// </summary>
        public static bool ProcessPropertiesJsonString(ProfileEnvironmentConnectionSettingsModel model, string jsonText)
        {
            if (string.IsNullOrEmpty(jsonText))
            {
                return false;
            }

            dynamic jsonObject = ReadJsonObject(jsonText);
            if (jsonObject != null) 
            {
                // pu is tested before lnui, so text that carries both is stored in the ION API
                // shape.
                var isIonApiFormat = jsonObject.pu != null;
                if (isIonApiFormat)
                {
                    model.IsAuthenticationViaIonApi = true;
                    model.BaseUrl = jsonObject.iu;
                    model.Environment = null;   // Do not store Environment for IonApi JSON
                    model.IonApiJson = jsonText;
                }
                else
                {
                    var isLnuiFormat = jsonObject.lnui != null;
                    if (isLnuiFormat)
                    {
                        model.IsAuthenticationViaIonApi = false;
                        model.BaseUrl = jsonObject.lnui;
                        model.Environment = jsonObject.env;
                        model.IonApiJson = jsonText;
                    }
                }
                return true;
            }

            // Reached only when ReadJsonObject returned null, such as for text that is not JSON.
            // The fields are reset to empty strings, not null.
            model.IsAuthenticationViaIonApi = false;
            model.BaseUrl = "";
            model.Environment = "";
            model.IonApiJson = "";
            return false;
        }

        public static string GetConnectionDescription(string jsonText)
        {
            if (string.IsNullOrEmpty(jsonText))
            {
                return null;
            }

            dynamic jsonObject = ReadJsonObject(jsonText);
            if (jsonObject != null)
            {
                // env is tested before iu, so text that holds both reports env. For example,
                // {"env":"A","iu":"B"} yields A.
                var isLnFormat = jsonObject.env != null;
                if (isLnFormat)
                {
                    return jsonObject.env;
                }

                var isIonApiFormat = jsonObject.iu != null;
                if (isIonApiFormat)
                {
                    return jsonObject.iu;
                }
            }
            return null;
        }

        public static string BaseUrl(string jsonText)
        {
            if (string.IsNullOrEmpty(jsonText))
            {
                return null;
            }

            dynamic jsonObject = ReadJsonObject(jsonText);
            if (jsonObject != null)
            {
                // pu only selects the shape, and the value returned is iu, so the result is null
                // when pu is present without iu.
                var isIonApiFormat = jsonObject.pu != null;
                if (isIonApiFormat)
                {
                    return jsonObject.iu;
                }
                var isLnuiFormat = jsonObject.lnui != null;
                if (isLnuiFormat)
                {
                    return jsonObject.lnui;
                }
            }

            return null;
        }

        public static string Environment(string jsonText)
        {
            if (string.IsNullOrEmpty(jsonText))
            {
                return null;
            }

            dynamic jsonObject = ReadJsonObject(jsonText);
            if (jsonObject != null)
            {
                var isLnFormat = jsonObject.env != null;
                if (isLnFormat)
                {
                    return jsonObject.env;
                }
                else
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Catches every exception from the parser and returns null, which the callers treat as
        /// unusable text.
        /// </summary>
        private static dynamic ReadJsonObject(string jsonText)
        {
            try
            {
                dynamic jsonObject = JsonConvert.DeserializeObject(jsonText);
                return jsonObject;
            }
            catch
            {
                // Exception occurs when it is not JSON format; no action needed
                return null;
            }
        }
    }
}
