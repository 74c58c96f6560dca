using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TellaDor.Services
{
    public interface IGUIService
    {
        void ShowMessageInPopupForSeconds(string title, string message, float seconds);
    }

    public interface ILocalizationService
    {
        string Get(string key);
    }

    // There is no screen here, so the popup is shown in the log.
    public class GUIService : IGUIService
    {
        public void ShowMessageInPopupForSeconds(string title, string message, float seconds)
        {
            Debug.Log($"[GUI] popup for {seconds} s: {title}: {message}");
        }
    }

    // Texts by key from Localization.tsv, which ships beside the program: one key, a tab, then its text, a line each.
    public class LocalizationService : ILocalizationService
    {
        readonly Dictionary<string, string> texts = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "Localization.tsv"))
            .Select(line => line.Split('\t')).ToDictionary(fields => fields[0], fields => fields[1]);

        public string Get(string key) => texts[key];
    }
}
