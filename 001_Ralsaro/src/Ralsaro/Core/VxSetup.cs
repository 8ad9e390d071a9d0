/*
 * Sets the app's storage identity and per-category file logging. The three audio pipeline types
 * log to file at Information, and every other category keeps the base level.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Ralsaro.ViewModels;
using XWinUI.Services;

namespace MvxAdapter.Core
{
    /// <summary>
    /// Ralsaro XWinUI setup: sets the storage identity and logs the audio
    /// pipeline to file at information level.
    /// </summary>
    public sealed class VxSetup : WxSetup<WxApp>
    {
        private static readonly HashSet<string> AudioPipelineCategories = new(StringComparer.Ordinal)
        {
            typeof(Ralsaro.Services.VoiceEngineHost).FullName,
            typeof(Ralsaro.Services.MicrophoneSessionService).FullName,
            typeof(Ralsaro.Services.AudioDeviceWatcher).FullName,
        };

        protected override string StoragePublisher => "FenleNor";

        protected override string StorageProduct => "Ralsaro";

        /// <summary>
        /// The set compares ordinally, so a category must match a type's full name exactly, and a
        /// null category falls through to the base level.
        /// </summary>
        protected override LogLevel FileLogLevelFor(string? category)
            => category is not null && AudioPipelineCategories.Contains(category)
                ? LogLevel.Information
                : base.FileLogLevelFor(category);
    }
}
