namespace ZallaNix.Customization
{
    /// <summary>Session options persisted via Windows registry.</summary>
    internal class UserOptions
    {
        public static bool OneLineHighlightInserted
        {
            // RegGetBool without a default is used for this and the other plain switches; the
            // two-argument calls below state their defaults explicitly.
            get { return DMUtil.RegGetBool("bOneLineHighlightInserted"); }
            set { DMUtil.RegPut("bOneLineHighlightInserted", value); }
        }
        public static bool OneLineIgnoreScale
        {
            get { return DMUtil.RegGetBool("bOneLineIgnoreScale"); }
            set { DMUtil.RegPut("bOneLineIgnoreScale", value); }
        }
        public static bool ArcFlashStickersCalculate
        {
            // Defaults to true, so calculation is on until the user turns it off.
            get { return DMUtil.RegGetBool("bArcFlashStickersCalculate", true); }
            set { DMUtil.RegPut("bArcFlashStickersCalculate", value); }
        }

        /// <summary>MCP "Disable Write Tools" switch. Off by default.</summary>
        public static bool McpReadOnly
        {
            get { return DMUtil.RegGetBool("bMcpReadOnly", false); }
            set { DMUtil.RegPut("bMcpReadOnly", value); }
        }

        /// <summary>MCP "after each write tool, wait for my feedback" gate.
        /// ON by default.</summary>
        public static bool McpFeedback
        {
            // The registry value name lacks the "b" prefix used by most switches; renaming it
            // would reset stored choices to the default.
            get { return DMUtil.RegGetBool("McpFeedbackPrompt", true); }
            set { DMUtil.RegPut("McpFeedbackPrompt", value); }
        }

        /// <summary>"Allow dangerous tools" switch. OFF by default. Read-only here.</summary>
        public static bool McpDangerousTools
        {
            // No setter, so this class can only read the switch; turning it on must happen through
            // the registry value itself.
            get { return DMUtil.RegGetBool("bMcpDangerousTools", false); }
        }

        public static bool Schema30Warning
        {
            get { return DMUtil.RegGetBool("Schema30Warning"); }
            set { DMUtil.RegPut("Schema30Warning", value); }
        }

        /// <summary>Existing folder for ElectroBIM user customization data (ecosystems, templates, etc.).</summary>
        public static string CustomizationPath()
        {
            string strPath = DMUtil.RegGetStr("sCustomizationPath");
            // An empty stored path triggers folder creation, but the created path is not written
            // back here, so creation is retried on every call until something stores it.
            if (strPath == "")
            {
                strPath = DMUtil.CreateCustomizationFolder("ElectroBIM");
            }
            return strPath;
        }
    }
}
