/*
 * Exposes static switches and one folder path as properties that read and write persisted settings
 * through DMUtil, each under a fixed string key. Nothing is cached here, so every get goes back to
 * DMUtil and every set writes straight through.
 */
namespace ZallaNix.Customization {
    internal class UserOptions {
        public static bool OneLineHighlightInserted { get { return DMUtil.RegGetBool("bOneLineHighlightInserted"); }
                                                      set { DMUtil.RegPut("bOneLineHighlightInserted", value); }
        }

        public static bool OneLineIgnoreScale { get { return DMUtil.RegGetBool("bOneLineIgnoreScale"); }
                                                set { DMUtil.RegPut("bOneLineIgnoreScale", value); }
        }

        /// <summary>
        /// Passes an explicit true as the default, so this switch reads as on until a value is
        /// stored.
        /// </summary>
        public static bool ArcFlashStickersCalculate { get { return DMUtil.RegGetBool("bArcFlashStickersCalculate", true);  }
                                                       set { DMUtil.RegPut("bArcFlashStickersCalculate", value); }
        }

        public static bool McpReadOnly { get { return DMUtil.RegGetBool("bMcpReadOnly", false); }
                                         set { DMUtil.RegPut("bMcpReadOnly", value); }
        }
 
        /// <summary>
        /// Stored under McpFeedbackPrompt rather than a key matching the property name, so renaming
        /// the key would stop earlier saved values from being read.
        /// </summary>
        public static bool McpFeedback { get { return DMUtil.RegGetBool("McpFeedbackPrompt", true); }
                                         set { DMUtil.RegPut("McpFeedbackPrompt", value); }
        }

        /// <summary>
        /// Read-only here: there is no setter for this option.
        /// </summary>
        public static bool McpDangerousTools { get { return DMUtil.RegGetBool("bMcpDangerousTools", false); } }
 
        public static bool Schema30Warning { get { return DMUtil.RegGetBool("Schema30Warning"); }
                                             set { DMUtil.RegPut("Schema30Warning", value); }
        }

        /// <summary>
        /// An empty stored string makes this create and return a customization folder instead.
        /// </summary>
        public static string CustomizationPath() {
            string path = DMUtil.RegGetStr("sCustomizationPath");
            if (path == "")
                path = DMUtil.CreateCustomizationFolder("ElectroBIM");
            return path;
        }
    }
}
