using Garvetix.Steamworks;
using Halfling;
using Halfling.Input;
using Halfling.IO;
using Halfling.Logging;
using Halfling.ObjectText;
using Halfling.Serialization.ObjectText;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Garvetix.Localization
{
    [SuppressMessage("Design", "CA1724:Type names should not match namespaces", Justification = "This name is needed for xaml localization extensions to work.")]
    internal static class Strings
    {
        /// <summary>
        /// Searched in insertion order, so later folders (added by mods) override earlier ones when
        /// looking up strings.
        /// </summary>
        private static readonly List<AbsolutePath> s_stringFolders;

        /// <summary>
        /// English files, always loaded; used as the fallback when the current language lacks a
        /// key.
        /// </summary>
        private static List<OTFile> s_defaultStrings;
        private static List<OTFile>? s_loadedStrings; //The files containing the loaded language. May be the same as 'defaultStrings'.

        private static readonly List<FileSystemWatcher> s_loadedStringsWatchers;

        private static string? s_curLang;
        private static ReadOnlyCollection<LanguageInfo>? s_availableLanguages;

        /// <summary>
        /// Caches resolved text per key, including misses that fell back to the key itself; cleared
        /// whenever a language is loaded.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> s_cachedStrings;
        private static readonly ConcurrentDictionary<string, KeyString> s_cachedStringKeys;

        public static event EventHandler<EventArgs>? LanguageLoaded;

        /// <summary>
        /// The currently loaded language. Is initially oriented at the system language if available, but can be changed by 
        /// calling <see cref="LoadLanguage(string)"/> or or <see cref="LoadLanguage(LanguageInfo)"/>.
        /// </summary>
        public static LanguageInfo CurrentLanguage
        {
            get
            {
                // Throws if s_curLang is null or not among the available languages, for example
                // before AfterModsApplied has run.
                return GetAvailableLanguages().First((LanguageInfo lang) => lang.ID.Equals(s_curLang, StringComparison.InvariantCultureIgnoreCase));
            }
        }

        [MemberNotNullWhen(true, nameof(s_loadedStrings))]
        public static bool IsLoaded => s_loadedStrings?.Count > 0;

        /// <summary>
        /// Only the base strings folder is known here, so mod folders added later are picked up by
        /// Reload rather than by this constructor.
        /// </summary>
        static Strings()
        {
            s_loadedStringsWatchers = new List<FileSystemWatcher>();
            s_cachedStrings = new ConcurrentDictionary<string, string>();
            s_cachedStringKeys = new ConcurrentDictionary<string, KeyString>();

            s_stringFolders = new List<AbsolutePath>(1) { Paths.StringsFolder };

            List<string> defaultPaths = GetPathsForID("en");
            s_defaultStrings = new List<OTFile>(defaultPaths.Count);

            foreach (string path in defaultPaths)
            {
                OTFile files = new OTFile(path);
                s_defaultStrings.Add(files);
            }
        }

        public static void AfterModsApplied()
        {
            // A saved language whose .rules file no longer exists in any folder is treated as
            // unset.
            if (string.IsNullOrEmpty(Settings.Language) || !SupportsLanguageID(Settings.Language))
            {
                //If we don't have a '__Language' config, or it's invalid, use the system default
                s_curLang = GetCurrentLanguage();
            }
            else
            {
                s_curLang = Settings.Language;
            }

            // Reload rebuilds the English files to include mod folders, then loads s_curLang.
            Reload();
        }

        /// <summary>
        /// Creates a new localized KeyString with the given key. May not be empty. Caches the KeyString so that further
        /// queries don't have to recompute it.
        /// </summary>
        public static KeyString KeyString(string key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            // The same key always returns the same cached KeyString instance.
            return s_cachedStringKeys.GetOrAdd(key, s => new KeyString(s));
        }

        /// <summary>
        /// Gets the loaded string for the given localization key. If there is no loaded string for the
        /// current language, may also search in english, and if still not found, returns the key.
        /// </summary>
        public static string GetText(string key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            if (!IsLoaded)
                throw new InvalidOperationException("Cannot call " + nameof(GetText) + "() before strings are loaded.");

            // Two threads may both miss and resolve the same key; TryAdd keeps the first, and both
            // results are equal.
            if (!s_cachedStrings.TryGetValue(key, out string? str))
            {
                // The current language skips empty values so an untranslated blank entry falls
                // back to English; the English pass accepts empty values.
                if (TryFindString(s_loadedStrings, key, out OTFieldNode? node) ||
                    TryFindString(s_defaultStrings, key, out node, true))
                {
                    str = node.Value;
                }
                else
                {
                    // An unknown key is shown as itself, and that is cached too.
                    str = key;
                }

                s_cachedStrings.TryAdd(key, str);
            }

            return str;
        }

        /// <summary>
        /// Tries to get the loaded localized string for the given key. If there is no loaded string for the
        /// current language, also searches in english.
        /// </summary>
        public static bool TryGetText(string key, [MaybeNullWhen(false)] out string text)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            if (!IsLoaded)
                throw new InvalidOperationException("Cannot call " + nameof(GetText) + "() before strings are loaded.");

            if (!s_cachedStrings.TryGetValue(key, out text))
            {
                // Same lookup as GetText, but a miss is not cached, so a later load can still
                // supply the key.
                if (!TryFindString(s_loadedStrings, key, out OTFieldNode? node) &&
                    !TryFindString(s_defaultStrings, key, out node, true))
                {
                    text = null;
                    return false;
                }

                text = node.Value;
                s_cachedStrings.TryAdd(key, text);
            }

            return true;
        }

        /// <summary>
        /// Gets the loaded string for the given localization key, then formats it using String.Format. Returns the
        /// non-formatted string if an error occurs.
        /// </summary>
        public static string FormatText(string key, params object[] args)
        {
            var format = GetText(key);
            try
            {
                // A malformed format string or too few args makes string.Format throw; the raw
                // text is shown instead.
                return string.Format(format, args);
            }
            catch (Exception)
            {
                return format;
            }

        }

        public static string NamedFormatText(string key, IDictionary<string, object?> args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            var format = GetText(key);
            object?[] replacements;
            try
            {
                replacements = new object?[args.Count];
                int index = 0;
                foreach ((string name, object? arg) in args)
                {
                    // Turns each named placeholder into a numbered one while keeping any format
                    // suffix, e.g. "{count:N0}" with count as the first arg becomes "{0:N0}". The
                    // name is inserted unescaped into the pattern.
                    var regex = new Regex($@"\{{{name}(:.*)?\}}");
                    // The lambda reads index when each match is replaced, which happens before
                    // index is incremented, so all matches for this name get the same number.
                    format = regex.Replace(format, (Match match) => $"{{{index}{match.Groups[1].Value}}}");
                    replacements[index] = arg;
                    index++;
                }
                return string.Format(format, replacements);
            }
            catch (Exception)
            {
                // This may return partly rewritten text with numbered placeholders if a later step
                // fails.
                return format;
            }
        }

        public static FormattedKeyString KeyStringFmt(string key, params object[] args)
        {
            return new FormattedKeyString(key, args);
        }

        public static NameFormattedKeyString KeyStringNamedFmt(string key, IDictionary<string, object> args)
        {
            return new NameFormattedKeyString(key, args);
        }

        public static void LoadLanguage(LanguageInfo lang)
        {
            if (lang == null)
                throw new ArgumentNullException(nameof(lang));

            LoadLanguage(lang.ID);
        }

        public static void LoadLanguage(string id)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));

            // Loading the language already current does nothing; Reload clears s_curLang first to
            // force a full load.
            if (id != s_curLang)
            {
                //If we are currently watching loaded strings for changes (dev mode), dispose watchers so we're not watching what we're no longer showing
                if (GameApp.IsDeveloperMode)
                {
                    foreach (FileSystemWatcher watcher in s_loadedStringsWatchers)
                        watcher.Dispose();
                    s_loadedStringsWatchers.Clear();
                }

                if (id == "en")
                {
                    //No need to load the defaults twice, simply use the default '.rules'
                    s_loadedStrings = s_defaultStrings;
                }
                else
                {
                    //Load all language string files mods have for the loaded language
                    List<string> paths = GetPathsForID(id);
                    s_loadedStrings = new List<OTFile>(paths.Count);

                    foreach (string path in paths)
                    {
                        OTFile files = new OTFile(path);
                        s_loadedStrings.Add(files);
                    }
                }

                //If we're reloading strings automatically, add watchers here
                if (GameApp.IsDeveloperMode)
                {
                    foreach (OTFile file in s_loadedStrings)
                    {
                        var watcher = new FileSystemWatcher(file.FilePath.Directory!, file.FilePath.Filename!);
                        // The handler runs on a watcher thread, not the main thread.
                        watcher.Changed += (object a, FileSystemEventArgs? b) =>
                        { //The file is changed when it hasn't been fully saved yet. Wait a little bit, then attempt to reload.
                          //It still may be the case that the execution at this point is before the file has been finished writing to.
                          //If the main code is still trying to access the file, it will fail to load it, since an exception is thrown
                          //when the file is opened for reading or writing. In this case we have to wait a bit longer.
                            Thread.Sleep(500);
                            var success = false;
                            // Retries with a delay while the file is still locked for writing; any
                            // other failure is logged and ends the attempt until the next change.
                            while (!success)
                            {
                                try
                                {
                                    Reload();
                                    success = true;
                                }
                                catch (IOException e) when (e is not FileNotFoundException && e is not DirectoryNotFoundException)
                                {
                                    //The file is still being written to. Wait a little longer.
                                    Thread.Sleep(500);
                                }
                                catch (Exception e)
                                {
                                    Logger.Log("Failed to reload strings: " + e.Message);
                                    break;
                                }
                            }
                        };
                        watcher.EnableRaisingEvents = true;
                        s_loadedStringsWatchers.Add(watcher);
                    }
                }

                // Must be cleared before the event fires so listeners that re-query see the new
                // language.
                s_cachedStrings.Clear();
                s_curLang = id;
                // Persists the choice, so English chosen by fallback is also saved.
                Settings.Language = id;
                LanguageLoaded?.Invoke(null, EventArgs.Empty);
                Logger.Log("Loaded language '" + id + "'.");
            }
        }

        public static void AddStringsFolder(AbsolutePath folder)
        {
            if (folder == null)
                throw new ArgumentNullException(nameof(folder));

            // Must be called before GetAvailableLanguages, which caches its result on the first
            // call.
            s_stringFolders.Add(folder);
        }

        public static ReadOnlyCollection<LanguageInfo> GetAvailableLanguages()
        {
            // Computed once; folders added later are not reflected.
            if (s_availableLanguages == null)
            {
                var languages = new List<LanguageInfo>();

                foreach (AbsolutePath folder in s_stringFolders)
                {
                    foreach (var rulesFile in Directory.GetFiles(folder, "*.rules"))
                    {
                        //The language ID is the same as the rules file name
                        var id = Path.GetFileNameWithoutExtension(rulesFile);
                        {
                            //We don't read the entire file: '__Name' must be the first line and '__DebugOnly' the second,
                            //otherwise the file is skipped. This keeps time spent here low, which is good since this
                            //executes before 'ModLoader.ApplyMods()', which is required to load language mod files as well.

                            var partialForLanguageNames = new StringBuilder();
                            using (var reader = new StreamReader(File.OpenRead(rulesFile)))
                            {
                                var line1 = reader.ReadLine() ?? "";
                                var line2 = reader.ReadLine() ?? "";
                                // Files whose first two lines are not __Name and __DebugOnly are
                                // skipped, even valid ones.
                                if (!line1.StartsWith("__Name", StringComparison.Ordinal) || !line2.StartsWith("__DebugOnly", StringComparison.Ordinal))
                                    continue;

                                partialForLanguageNames.AppendLine(line1);
                                partialForLanguageNames.AppendLine(line2);
                            }

                            var partialFile = new OTFile(new StringReader(partialForLanguageNames.ToString()));
                            var isDebugOnly = App.ObjectTextSerializer.ReadOptionalFromPath<bool>(partialFile, "__DebugOnly");
                            if (!isDebugOnly)
                            {
                                //Special case for English, add it first
                                if (!languages.Any(li => li.ID == id) && partialFile.Contains("__Name"))
                                {
                                    var name = App.ObjectTextSerializer.ReadFromPath<string>(partialFile, "__Name");
                                    if (id == "en")
                                        languages.Insert(0, new LanguageInfo(id, name));
                                    else
                                        languages.Add(new LanguageInfo(id, name));
                                }
                            }
                        }
                    }
                }

                s_availableLanguages = languages.AsReadOnly();
            }

            return s_availableLanguages;
        }

        public static void Reload()
        {
            var defaultPaths = GetPathsForID("en");
            s_defaultStrings = new List<OTFile>(defaultPaths.Count);

            foreach (string path in defaultPaths)
            {
                OTFile files = new OTFile(path);
                s_defaultStrings.Add(files);
            }

            //With a loaded file also being potentially hot-reloaded while in dev-mode, we could get a null ref here (between 's_cur_lang = null;' and 'LoadLanguage(lang)')
            //because of a bad timing with something asking for a locales currently being reloaded. This can just be ignored.
            var curLang = s_curLang;
            // Clearing it forces LoadLanguage past its same-language check. CurrentLanguage throws
            // if it is read during this window.
            s_curLang = null;
            LoadLanguage(curLang!);
        }

        /// <summary>
        /// Tries to find a matching language ID from the Steam language or the system language. Falls back to english.
        /// </summary>
        private static string GetCurrentLanguage()
        {
            string? lang = null;

            if (Steam.IsInitialized)
            {
                var code = global::Steamworks.SteamApps.GetCurrentGameLanguage();
                lang = ConvertLanguageCodeFromSteam(code);
            }

            // Culture names use the same hyphenated form, e.g. "pt-BR".
            lang ??= CultureInfo.CurrentUICulture.Name;

            //Loop over possibilities from most to least specific
            while (lang.Length > 0)
            {
                if (SupportsLanguageID(lang))
                    return lang;

                var index = lang.LastIndexOf('-');
                // An empty culture name (invariant culture) never enters the loop and falls
                // through to English.
                if (index <= 0)
                    break;

                lang = lang.Substring(0, index);
            }
            //We didn't find anything usuable, change to english.
            return "en";
        }

        private static bool SupportsLanguageID(string id)
        {
            return GetPathsForID(id).Count > 0;
        }

        private static List<string> GetPathsForID(string id)
        {
            var list = new List<string>();
            foreach (var folder in s_stringFolders)
            {
                var path = folder / (id + ".rules");
                if (File.Exists(path))
                    list.Add(path);
            }
            return list;
        }

        private static bool TryFindString(List<OTFile>? files, string key, [MaybeNullWhen(false)] out OTFieldNode node, bool allowEmptyString = false)
        {
            // The first non-empty match from the end wins, so a mod folder overrides the base
            // file.
            for (var i = files!.Count - 1; i >= 0; i--) //Files are ordered from least- to most important mod, so iterate backwards
            {
                if (files[i].TryFindAtPath(key, out IOTNode? n))
                {
                    // Assumes every key path resolves to a field node; a section here would throw.
                    node = (OTFieldNode)n;
                    if (allowEmptyString || node.Value.Length > 0)
                        return true;
                }
            }
            node = null;
            return false;
        }

        /// <summary>
        /// Converts a steam language code to a string used by garvetix, or null if conversion fails.
        /// </summary>
        private static string? ConvertLanguageCodeFromSteam(string? steamLang)
        {
            return steamLang switch
            {
                "arabic" => "ar",
                "bulgarian" => "bg",
                "schinese" => "zh-CN",
                "tchinese" => "zh-TW",
                "czech" => "cs",
                "danish" => "da",
                "dutch" => "nl",
                "english" => "en",
                "finnish" => "fi",
                "french" => "fr",
                "german" => "de",
                "greek" => "el",
                "hungarian" => "hu",
                "italian" => "it",
                "japanese" => "ja",
                "koreana" => "ko",
                "norwegian" => "no",
                "polish" => "pl",
                "portuguese" => "pt",
                "brazilian" => "pt-BR",
                "romanian" => "ro",
                "russian" => "ru",
                "spanish" => "es",
                "latam" => "es-419",
                "swedish" => "sv",
                "thai" => "th",
                "turkish" => "tr",
                "ukrainian" => "uk",
                "vietnamese" => "vn",
                _ => null,
            };

        }
    }
}
