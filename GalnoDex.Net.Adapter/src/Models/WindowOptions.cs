using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using System.Drawing;
using System.Collections.Generic;

namespace GalnoDex.Net.Adapter
{
    /// <summary>
    /// Represents the options required to create a window
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class WindowOptions : OptionsEx
    {
        /// <summary>
        /// Properties without an initializer rely on the language default, which equals the value
        /// listed here, e.g. AlwaysOnTop false and MinHeight 0.
        /// </summary>
        private static class Default
        {
            public const string Name = null;
            /// <summary>
            /// AcceleratorKeys starts as null, and that property is skipped when writing null, so
            /// it is left out of the JSON.
            /// </summary>
            public const AcceleratorKeyOptions AcceleratorKeys = null;
            public const bool AlwaysOnTop = false;
            public const bool AutoShow = false;
            /// <summary>
            /// A Color cannot be a const, so this value is static readonly and only feeds the
            /// BackgroundColor initializer.
            /// </summary>
            public static readonly Color BackgroundColor = Color.Black;
            public const ContentNavigation ContentNavigationRules = null;
            public const bool ContextMenu = true;
            public const CornerRoundingOptions CornerRounding = null;
            public const bool DefaultCentered = false;
            /// <summary>
            /// An untouched window is 800 wide and 500 high, at left 100 and top 100.
            /// </summary>
            public const int DefaultHeight = 500;
            public const int DefaultLeft = 100;
            public const int DefaultTop = 100;
            public const int DefaultWidth = 800;
            public const bool Frame = true;
            public const bool HideOnClose = false;
            public const int MaxHeight = -1;
            public const bool Maximizable = true;
            public const int MaxWidth = -1;
            public const int MinHeight = 0;
            public const bool Minimizable = true;
            public const int MinWidth = 0;
            public const double Opacity = 1.0;
            /// <summary>
            /// With this null default, preloadScripts is left out of the JSON, since the property
            /// is skipped when null.
            /// </summary>
            public const List<PreloadScript> PreloadScripts = null;
            public const bool Resizable = true;
            public const ResizeRegionOptions ResizeRegion = null;
            public const bool SaveWindowState = true;
            public const bool Shadow = false;
            public const bool ShowTaskbarIcon = false;
            public const string TaskbarIcon = null;
            public const string TaskbarIconGroup = null;
            public const string State = "normal";
            /// <summary>
            /// about:blank is the URL when none is given; the url member is dropped only if URL is
            /// set to null.
            /// </summary>
            public const string URL = "about:blank";
            public const bool WaitForPageLoadToRender = false;
            public const object CustomData = null;
            public const bool SmallWindow = false;
        }

        // internal access required for deserialization
        internal WindowOptions() { }

        /// <summary>
        /// Constructs a new WindowOptions instance using a Name Parameter
        /// This name must be unique within the application
        /// </summary>
        /// <param name="name">The unique name within the App</param>
        public WindowOptions(string name)
        {
            // Only Name is set; URL stays about:blank.
            Name = name;
        }

        /// <summary>
        /// Constructs a new WindowOptions instance using a Name and URL Parameter.
        /// This name must be unique within the application
        /// </summary>
        /// <param name="name">The unique name within the App</param>
        /// <param name="url">The URL to load into the Window</param>
        public WindowOptions(string name, string url)
        {
            Name = name;
            URL = url;
        }

        /// <summary>
        /// NOTE: Must be unique within the application.
        /// Think of this as both the window name and id when used within the Window Options Config.
        /// </summary>
        [JsonPropertyName("name")]
        [DefaultValue(Default.Name)]
        public string Name { get; set; }

        /// <summary>
        /// Assigns the specified list of accelerator commands to this window.
        /// </summary>
        [JsonPropertyName("accelerator")]
        [DefaultValue(Default.AcceleratorKeys)]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public AcceleratorKeyOptions AcceleratorKeys { get; set; }

        /// <summary>
        /// When true, keeps the window on top of other windows.
        /// </summary>
        [JsonPropertyName("alwaysOnTop")]
        [DefaultValue(Default.AlwaysOnTop)]
        public bool AlwaysOnTop { get; set; }

        /// <summary>
        /// When true, show the window once the window has loaded. If it is false the window must manually call show; Window.show().
        /// </summary>
        [JsonPropertyName("autoShow")]
        [DefaultValue(Default.AutoShow)]
        public bool AutoShow { get; set; }

        /// <summary>
        /// Color to go behind your child window to prevent a flash when a child window is launched | it's initalized to black. the color as ARGB
        /// </summary>
        [JsonPropertyName("backgroundColor")]
        [JsonInclude]
        private string BackgroundColorCode
        {
            //The IE web browser apparently does not recognize the ARGB. Changing the order to RGBA throws an Argument error.
            get { return $"#{BackgroundColor.A:X2}{BackgroundColor.R:X2}{BackgroundColor.G:X2}{BackgroundColor.B:X2}"; }
            set { BackgroundColor = ColorTranslator.FromHtml(value); }
        }

        /// <summary>
        /// Only the hex form reaches the JSON, as backgroundColor, with alpha first: the default
        /// black writes #FF000000.
        /// </summary>
        [JsonIgnore]
        public Color BackgroundColor { get; set; } = Default.BackgroundColor;

        /// <summary>
        /// Restricts navigation of a window to paths specified in contentNavigation rules. 
        /// Redirects and subframes inside a window are also restricted to the configured rules. 
        /// Note this will cause the beforenavigate to not be fired. Blocked navigation will cause a will-navigate event to be fired with an initiator of system.
        /// </summary>
        [JsonPropertyName("contentNavigation")]
        [DefaultValue(Default.ContentNavigationRules)]
        public ContentNavigation ContentNavigationRules { get; set; }

        /// <summary>
        /// When true, allows the user to launch a native context menu from the window to view to view current window info and navigate history. 
        /// Note that AutoReload behavior depends on the value of this property as well application options autoreload and argument enable-auto-reload.
        /// </summary>
        [JsonPropertyName("contextMenu")]
        [DefaultValue(Default.ContextMenu)]
        public bool ContextMenu { get; set; } = Default.ContextMenu;

        /// <summary>
        /// Holds a value only while a rounding is set; null keeps cornerRounding out of the JSON.
        /// </summary>
        [JsonPropertyName("cornerRounding")]
        [DefaultValue(Default.CornerRounding)]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonInclude]
        private CornerRoundingOptions CornerRounding { get; set; }
        /// <summary>
        /// Reads 0 while no rounding object exists.
        /// </summary>
        [JsonIgnore]
        public int CornerRoundingHeight 
        {
            get { return CornerRounding?.Height ?? default; }
            set
            {
                if (CornerRounding == null)
                {
                    // The object is created on first write, so one side can be set while the other
                    // stays 0.
                    CornerRounding = new CornerRoundingOptions();
                }
                CornerRounding.Height = value;
                // Once both sides are 0 the object is dropped. For example, setting height to 5
                // and then back to 0, with width 0, removes it from the JSON again.
                if (CornerRounding.Height == 0 && CornerRounding.Width == 0)
                {
                    CornerRounding = null;
                }
            }
        }
        /// <summary>
        /// Mirrors CornerRoundingHeight for the width side.
        /// </summary>
        [JsonIgnore]
        public int CornerRoundingWidth
        {
            get { return CornerRounding?.Width ?? default; }
            set
            {
                if (CornerRounding == null)
                {
                    CornerRounding = new CornerRoundingOptions();
                }
                CornerRounding.Width = value;
                // This is the same reset as for the height.
                if (CornerRounding.Height == 0 && CornerRounding.Width == 0)
                {
                    CornerRounding = null;
                }
            }
        }
        /// <summary>
        /// A private nested type, reached only through the two int properties above.
        /// </summary>
        private class CornerRoundingOptions
        {
            [JsonPropertyName("height")]
            public int Height { get; set; }

            [JsonPropertyName("width")]
            public int Width { get; set; }
        }

        /// <summary>
        /// When true, centers the window in the center of the screen/monitor the window is currently placed on; defaultLeft and defaultTop are ignored when this it true.
        /// </summary>
        [JsonPropertyName("defaultCentered")]
        [DefaultValue(Default.DefaultCentered)]
        public bool DefaultCentered { get; set; }

        /// <summary>
        /// DefaultHeight
        /// </summary>
        [JsonPropertyName("defaultHeight")]
        [DefaultValue(Default.DefaultHeight)]
        public int DefaultHeight { get; set; } = Default.DefaultHeight;

        /// <summary>
        /// DefaultLeft
        /// </summary>
        [JsonPropertyName("defaultLeft")]
        [DefaultValue(Default.DefaultLeft)]
        public int DefaultLeft { get; set; } = Default.DefaultLeft;

        /// <summary>
        /// DefaultTop
        /// </summary>
        [JsonPropertyName("defaultTop")]
        [DefaultValue(Default.DefaultTop)]
        public int DefaultTop { get; set; } = Default.DefaultTop;

        /// <summary>
        /// DefaultWidth
        /// </summary>
        [JsonPropertyName("defaultWidth")]
        [DefaultValue(Default.DefaultWidth)]
        public int DefaultWidth { get; set; } = Default.DefaultWidth;

        /// <summary>
        /// Holds a path or URL as given; only IconUrl reaches the JSON.
        /// </summary>
        [JsonIgnore]
        public string IconPath { get; set; }
        /// <summary>
        /// Written as icon after ManifestUtils.ConvertPathToUriString converts IconPath.
        /// </summary>
        [JsonPropertyName("icon")]
        public string IconUrl
        {
            get { return ManifestUtils.ConvertPathToUriString(IconPath); }
            private set { IconPath = value; }
        }

        /// <summary>
        /// When false, creates a window without a title bar.
        /// </summary>
        [JsonPropertyName("frame")]
        [DefaultValue(Default.Frame)]
        public bool Frame { get; set; } = Default.Frame;

        /// <summary>
        /// Specifies the maximum height the window can be.
        /// </summary>
        [JsonPropertyName("maxHeight")]
        [DefaultValue(Default.MaxHeight)]
        public int MaxHeight { get; set; } = Default.MaxHeight;

        /// <summary>
        /// When true, allows a user to maximze the window.
        /// </summary>
        [JsonPropertyName("maximizable")]
        [DefaultValue(Default.Maximizable)]
        public bool Maximizable { get; set; } = Default.Maximizable;

        /// <summary>
        /// Specifies the maximum width the window can be
        /// </summary>
        [JsonPropertyName("maxWidth")]
        [DefaultValue(Default.MaxWidth)]
        public int MaxWidth { get; set; } = Default.MaxWidth;

        /// <summary>
        /// Specifies the minimum height the window should be
        /// </summary>
        [JsonPropertyName("minHeight")]
        [DefaultValue(Default.MinHeight)]
        public int MinHeight { get; set; }

        /// <summary>
        /// Specifies the minimum width the window should be
        /// </summary>
        [JsonPropertyName("minWidth")]
        [DefaultValue(Default.MinWidth)]
        public int MinWidth { get; set; }

        /// <summary>
        /// When true, allows a user to minimize the window.
        /// </summary>
        [JsonPropertyName("minimizable")]
        [DefaultValue(Default.Minimizable)]
        public bool Minimizable { get; set; } = Default.Minimizable;

        /// <summary>
        /// Defines the window's opacity between 0 | transparent and 1| opaque
        /// </summary>
        [JsonPropertyName("opacity")]
        [DefaultValue(Default.Opacity)]
        public double Opacity { get; set; } = Default.Opacity;

        /// <summary>
        /// The preload scripts for the window
        /// </summary>
        [JsonPropertyName("preloadScripts")]
        [DefaultValue(Default.PreloadScripts)]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<PreloadScript> PreloadScripts { get; set; }

        /// <summary>
        /// When true, allows a user to resize the window.
        /// </summary>
        [JsonPropertyName("resizable")]
        [DefaultValue(Default.Resizable)]
        public bool Resizable { get; set; } = Default.Resizable;

        /// <summary>
        /// Null means both values are at their defaults, and resizeRegion is omitted.
        /// </summary>
        [JsonPropertyName("resizeRegion")]
        [DefaultValue(Default.ResizeRegion)]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonInclude]
        private ResizeRegionOptions ResizeRegion { get; set; }

        [JsonIgnore]
        public int ResizeRegionSize
        {
            // Without an object, reads return the defaults: size 2 and bottom-right corner 4.
            get { return ResizeRegion?.Size ?? ResizeRegionOptions.DefaultSize; }
            set
            {
                if (ResizeRegion == null)
                {
                    // A new object starts at the defaults, so setting only the size keeps the
                    // corner at 4.
                    ResizeRegion = new ResizeRegionOptions();
                }
                ResizeRegion.Size = value;
                // Back at both defaults, size 2 and corner 4, the object is dropped, so the JSON
                // matches an untouched window.
                if (ResizeRegion.Size == ResizeRegionOptions.DefaultSize && ResizeRegion.BottomRightCorner == ResizeRegionOptions.DefaultBottomRightCorner)
                {
                    ResizeRegion = null;
                }
            }
        }
        [JsonIgnore]
        public int ResizeRegionBottomRightCorner
        {
            get { return ResizeRegion == null? ResizeRegionOptions.DefaultBottomRightCorner : ResizeRegion.BottomRightCorner; }
            set
            {
                if (ResizeRegion == null)
                {
                    // As with the size, the corner starts from the defaults, and the size stays 2.
                    ResizeRegion = new ResizeRegionOptions();
                }
                ResizeRegion.BottomRightCorner = value;
                // This is the same reset as in ResizeRegionSize.
                if (ResizeRegion.Size == ResizeRegionOptions.DefaultSize && ResizeRegion.BottomRightCorner == ResizeRegionOptions.DefaultBottomRightCorner)
                {
                    ResizeRegion = null;
                }
            }
        }

        /// <summary>
        /// The defaults are consts, so the DefaultValue attributes and the getters above share
        /// them.
        /// </summary>
        private class ResizeRegionOptions
        {
            public const int DefaultSize = 2;
            public const int DefaultBottomRightCorner = 4;
                    
            [JsonPropertyName("size")]
            [DefaultValue(DefaultSize)]
            public int Size { get; set; } = DefaultSize;

            [JsonPropertyName("bottomRightCorner")]
            [DefaultValue(DefaultBottomRightCorner)]
            public int BottomRightCorner { get; set; } = DefaultBottomRightCorner;
        }

        /// <summary>
        /// When true, saves | persists the window's state (position, size, maximized state) to Runtime storage.
        /// </summary>
        [JsonPropertyName("saveWindowState")]
        [DefaultValue(Default.SaveWindowState)]
        public bool SaveWindowState { get; set; } = Default.SaveWindowState;

        /// <summary>
        /// When false, removes the default drop shadow provided on non-frameless windows
        /// </summary>
        [JsonPropertyName("shadow")]
        [DefaultValue(Default.Shadow)]
        public bool Shadow { get; set; } = Default.Shadow;

        /// <summary>
        /// When true, shows an icon in the windows taskbar.
        /// </summary>
        [JsonPropertyName("showTaskbarIcon")]
        [DefaultValue(Default.ShowTaskbarIcon)]
        public bool ShowTaskbarIcon { get; set; } = Default.ShowTaskbarIcon;
        
        /// <summary>
        /// Set this property to a unique value | such as a UUID to group related windows that should share a taskbar icon | group. 
        /// Any windows that are created with a different unique value will form a separate group on the taskbar.
        /// </summary>
        [JsonPropertyName("taskbarIconGroup")]
        [DefaultValue(Default.TaskbarIconGroup)]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string TaskbarIconGroup { get; set; } = Default.TaskbarIconGroup;

        /// <summary>
        /// The initial state for the window, one of: normal, minimized, maximized, or hidden.
        /// </summary>
        [JsonPropertyName("state")]
        [DefaultValue(Default.State)]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string State { get; set; } = Default.State;

        /// <summary>
        /// The URL for the window. Preferable to use the full URL for this value.
        /// </summary>
        [JsonPropertyName("url")]
        [DefaultValue(Default.URL)]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string URL { get; set; } = Default.URL;

        /// <summary>
        /// When true, the window will be hidden until the page has loaded; until this event, the window will not 
        /// receive the alt visibility behaviour as defined by the hideOnClose option.
        /// </summary>
        [JsonPropertyName("waitForPageLoad")]
        [DefaultValue(Default.WaitForPageLoadToRender)]
        public bool WaitForPageLoadToRender { get; set; } = Default.WaitForPageLoadToRender;

        /// <summary>
        /// An array of additional requests headers set when a url is loaded in the window.
        /// </summary>
        [JsonPropertyName("customRequestHeaders")]
        [DefaultValue(null)]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<CustomRequestHeader> CustomRequestHeaders { get; private set; } = new List<CustomRequestHeader>();

        /// <summary>
        /// When true, change size of window to small window, defaultWidth = 400, defaultHeight = 150. This flag is mandatory for small window apps.
        /// </summary>
        [JsonPropertyName("smallWindow")]
        [DefaultValue(Default.SmallWindow)]
        public bool SmallWindow { get; set; } = Default.SmallWindow;
    }
}
