/*
 * Looks up localized strings for the language set in Env, choosing the Japanese, Chinese or
 * default resource class, and fills in placeholder tokens. GetErrorMessage turns a numeric error
 * code into an enum name and fetches its text through GetResourcesText. GetResourcesText calls
 * GetWorkspacetypename whenever the workspace-type token appears. The three public fields hold the
 * tokens that are searched for and replaced.
 */
using System;
using System.Reflection;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class ResourcesControl
    {
        public string Workspacetypename = "{workspacetypename}";
        public string Errorcode = "{errorcode}";
        public string ProductShortName = "{productshortname}";

        /// <summary>
        /// Returns an instance of the generated resource class for Env.Language. English and any
        /// unlisted language share the neutral class, and callers read properties off the result by
        /// reflection.
        /// </summary>
        public object GetResource()
        {
            switch (Env.Language)
            {
                case Language.Japanese:
                    return new Properties.Resources_ja_JP();
                case Language.Chinese:
                    return new Properties.Resources_zh_CN();
                case Language.English:
                default:
                    return new Properties.Resources();
            }
        }

        public string GetWorkspacetypename()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
            string typeName = string.Empty;
            try
            {
                // Picks the resource property name; every workspace type other than Workfolder and
                // BoxDrive falls to the OneDrive string.
                switch (Env.WorkspaceType)
                {
                    case WorkspaceType.Workfolder:
                        typeName = "STR_WORKFOLDER";
                        break;
                    case WorkspaceType.BoxDrive:
                        typeName = "STR_BOXDRIVE";
                        break;
                    default:
                        typeName = "STR_ONEDRIVE";
                        break;
                }
                var res = GetResource();
                // If the resource class has no such property, typeName keeps the key itself, e.g.
                // "STR_BOXDRIVE", and that key is returned; the same happens when an exception is
                // caught.
                PropertyInfo propertyInfo = res.GetType().GetProperty(typeName);
                if (propertyInfo != null)
                {
                    typeName = (string)propertyInfo.GetValue(res, null);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, typeName, System.Reflection.MethodBase.GetCurrentMethod().Name);
            return typeName;
        }

        public string GetResourcesText(string keyWord)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
            string text = string.Empty;
            try
            {
                // Reads the static ResourceManager of the matching class. GetString yields null
                // for an unknown key, and the guard below passes that null through unchanged.
                if (Env.Language == Language.Japanese)
                {
                    text = ZENTAVIK.SELNELIX.PassageDrive.Properties.Resources_ja_JP.ResourceManager.GetString(keyWord);
                }
                else if (Env.Language == Language.Chinese)
                {
                    text = ZENTAVIK.SELNELIX.PassageDrive.Properties.Resources_zh_CN.ResourceManager.GetString(keyWord);
                }
                else
                {
                    text = ZENTAVIK.SELNELIX.PassageDrive.Properties.Resources.ResourceManager.GetString(keyWord);
                }

                if (!string.IsNullOrEmpty(text))
                {
                    // Only the workspace-type and product-name tokens are replaced here; the
                    // error-code token is left for GetErrorMessage.
                    if (text.Contains(Workspacetypename))
                    {
                        text = text.Replace(Workspacetypename, GetWorkspacetypename());
                    }
                    if (text.Contains(ProductShortName))
                    {
                        text = text.Replace(ProductShortName, Env.ProductShortName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, text, System.Reflection.MethodBase.GetCurrentMethod().Name);
            return text;
        }
        public string GetErrorMessage(int psgdErr)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
            string text = string.Empty;
            try
            {
                // Enum.Parse accepts a numeric string even when no member has that value. For
                // example, 9999 parses, its ToString gives "9999", and since that has no resource
                // entry the AbnormalCondition fallback below is used.
                PsgdErr enumPsgdErr = (PsgdErr)Enum.Parse(typeof(PsgdErr), psgdErr.ToString());
                string key = enumPsgdErr.ToString();
                text = GetResourcesText(key);
                if (string.IsNullOrEmpty(text))
                {
                    text = GetResourcesText(PsgdErr.AbnormalCondition.ToString());
                }
                if (!string.IsNullOrEmpty(text))
                {
                    // Example: psgdErr 42 turns "{errorcode}" into "[42]".
                    if (text.Contains(Errorcode))
                    {
                        text = text.Replace(Errorcode, "[" + psgdErr.ToString() + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            // Also reached when parsing or lookup threw, so the caller always gets non-empty text
            // such as "Unknown[42]".
            if (string.IsNullOrEmpty(text))
            {
                text = "Unknown[" + psgdErr.ToString() + "]";
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, text, System.Reflection.MethodBase.GetCurrentMethod().Name);
            return text;
        }
    }
}
