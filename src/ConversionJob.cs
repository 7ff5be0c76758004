/*
 * Defines two plain data holders for audio conversion. ConversionRequest groups a batch's items,
 * output format, quality preset and destination folder. ConversionUpdate carries progress details
 * for a single item or for the whole run.
 */
using System;
using System.Collections.Generic;

namespace AudioConverter
{
    internal sealed class ConversionRequest
    {
        public IList<AudioItem> Items { get; set; }
        public OutputFormat Format { get; set; }
        public QualityPreset Quality { get; set; }
        public string OutputFolder { get; set; }
    }

    /// <summary>
    /// Optional details use nullable types, so one update can carry per-item fields, batch totals,
    /// or both.
    /// </summary>
    internal sealed class ConversionUpdate
    {
        public string StatusText { get; set; }
        public ItemState? State { get; set; }
        public int? Percent { get; set; }
        public string OutputPath { get; set; }
        public string Error { get; set; }
        public string CodecText { get; set; }
        public string DurationText { get; set; }
        public double? DurationSeconds { get; set; }
        public int? Channels { get; set; }

        public int? OverallPercent { get; set; }
        public int? Completed { get; set; }
        public int? Total { get; set; }

        /// <summary>
        /// Defaults to -1. Global leaves it at that value, so an update built by Global carries
        /// status text and no item index.
        /// </summary>
        public int Index { get; set; } = -1;

        public static ConversionUpdate Global(string text)
        {
            return new ConversionUpdate { StatusText = text };
        }
    }
}
