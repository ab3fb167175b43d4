/*
 * Holds the color settings for one order type as "#RRGGBB" strings, with Guid.Empty marking the
 * fallback record. A new instance starts with the values below, so records built by
 * GetDefaultColors carry these colors until they are changed.
 */
using System;
using Newtonsoft.Json;

namespace Get.Back.Plugins.SousChef.MenuItems.SousChefSettings.Models
{
    public class ColorRecord
    {
        [JsonProperty("OrderTypeId")]
        public Guid OrderTypeId { get; set; }

        [JsonProperty("BackgroundColor")]
        public string BackgroundColor { get; set; } = "#286E87";

        [JsonProperty("FontColor")]
        public string FontColor { get; set; } = "#FFFFFF";

        [JsonProperty("CommentBackgroundColor")]
        public string CommentBackgroundColor { get; set; } = "#286E87";

        [JsonProperty("CommentFontColor")]
        public string CommentFontColor { get; set; } = "#FFFFFF";

        [JsonProperty("DefaultProductBackgroundColor")]
        public string DefaultProductBackgroundColor { get; set; } = "#286E87";

        [JsonProperty("DefaultProductFontColor")]
        public string DefaultProductFontColor { get; set; } = "#FFFFFF";

        [JsonProperty("ModifierBackgroundColor")]
        public string ModifierBackgroundColor { get; set; } = "#286E87";

        [JsonProperty("ModifierFontColor")]
        public string ModifierFontColor { get; set; } = "#FFFFFF";

        [JsonProperty("ProductCommentBackgroundColor")]
        public string ProductCommentBackgroundColor { get; set; } = "#FFFFFF";

        [JsonProperty("ProductCommentFontColor")]
        public string ProductCommentFontColor { get; set; } = "#BFBFBF";

        /// <summary>
        /// Serialized under the key "SendOnlyDefaultColors" rather than the property name, so
        /// stored JSON uses that key. ColorsDesigner reads the flag from the first record only.
        /// </summary>
        [JsonProperty("SendOnlyDefaultColors")]
        public bool NotSendDefaultColors { get; set; }
    }
}
