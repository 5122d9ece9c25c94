/*
 * Holds shared string constants: the installer product name, a message about needing elevated
 * permissions, and two braced product code GUIDs.
 */
using System.Security.Principal;

namespace ExecutionUtil
{
    public class Constants
    {
        public const string PRODUCT_NAME = "Brabefen ControlPoint Installer";
        public const string ELEVATED_PERMISSIONS_MESSAGE = "This requires elevated permissions to run.";
        public const string BELVOVAN_PRODUCT_CODE = "{431058DA-6E09-4C5C-A06C-BDCAFC3F0D57}";
        public const string BRABEFEN_PRODUCT_CODE = "{4D0E9BCC-3347-42AB-8495-5B2906239424}";
    }
}
