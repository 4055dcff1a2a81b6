using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using TALRORO.Common.Util;

namespace ShortName83
{
    /// <summary>
    /// Enhanced short-name converter with a stateful, two-way mapping.
    /// Keys the mapping table by parent folder path (thread-safe), so the same long file
    /// name (e.g., myFile.png) in different folders can map independently.
    /// </summary>
    public class ShortName83ByPathConverter
    {
        /// <summary>
        /// The name part of an 8.3 name holds at most 8 characters; a sanitized base longer than
        /// this always gets a "~N" tail.
        /// </summary>
        private const int MaxNameLength = 8;
        /// <summary>
        /// Base length kept before a tilde suffix, so "~1" to "~9" still fit in 8 characters, e.g.
        /// "ABCDEF~1".
        /// </summary>
        private const int TruncatedNameBaseLength = 6;

        // Pre-computed invalid-character lookup (characters 0-255)
        private static readonly bool[] InvalidCharLookup = InitInvalidCharLookup();

        /// <summary>
        /// Common two-part file extensions where the first part is NOT a distinct logical
        /// extension. E.g. "file.tar.gz" is split as name="file", ext="tar.gz"
        /// rather than name="file.tar", ext="gz".
        /// </summary>
        private static readonly HashSet<string> CompositeDoubleExtensions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".tar.gz", ".tar.bz2", ".tar.bz", ".tar.xz",
                ".tar.zst", ".tar.zstd", ".tar.lz", ".tar.lzma", ".tar.br",
                ".cpio.gz"
            };

        /// <summary>
        /// Only characters below 256 can be flagged; IsInvalidChar treats every higher character as
        /// valid.
        /// </summary>
        private static bool[] InitInvalidCharLookup()
        {
            var lookup = new bool[256];
            var invalidChars = new[] { ' ', '"', '/', '\\', '[', ']', ':', ';', '|', '=', ',', '*', '?', '+', '<', '>' };
            foreach (var c in invalidChars)
            {
                if (c < 256) lookup[(int)c] = true;
            }
            return lookup;
        }

        /// <summary>
        /// Per-folder state. ShortToLong and LongToShort are kept as exact inverses, and every add
        /// or remove updates both together. Keys ignore case, so "a.txt" and "A.TXT" are one entry.
        /// </summary>
        private sealed class PathScope
        {
            public readonly Dictionary<string, string> ShortToLong = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> LongToShort = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Key: "BaseName|Ext", Value: max collision number
            public readonly Dictionary<string, int> CollisionCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keys are normalized folder paths ending in a separator. Every read and write of this map
        /// and its scopes happens under _lockObj.
        /// </summary>
        private readonly Dictionary<string, PathScope> _byPath = new Dictionary<string, PathScope>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lockObj = new object();

        /// <summary>
        /// Primary API: Converts a full path's filename to a possibly-shortened name.
        /// </summary>
        public string ConvertToShortName(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
                throw new ArgumentException("Path cannot be null or whitespace.", nameof(fullPath));

            string fileName = ExtractFileName(fullPath);
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("File name is empty in the path.", nameof(fullPath));

            // The scope key is everything before the file name, so "C:\a\b.txt" maps into scope
            // "C:\a\".
            string scopeKey = ExtractParentPathKey(fullPath);
            return ConvertInternal(scopeKey, fileName);
        }

        /// <summary>
        /// Alternative API: Provide parent path plus long file name to compute the 8.3 short name.
        /// </summary>
        public string ConvertToShortName(string parentPath, string longFileName)
        {
            if (parentPath == null)
                throw new ArgumentNullException(nameof(parentPath));
            if (string.IsNullOrWhiteSpace(longFileName))
                throw new ArgumentException("File name cannot be null or whitespace.", nameof(longFileName));

            string fileName = ExtractFileName(longFileName);
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("Invalid file name.", nameof(longFileName));

            // A whitespace-only parent is treated as the empty scope key, not as an error.
            string scopeKey = NormalizePathKey(string.IsNullOrWhiteSpace(parentPath) ? string.Empty : parentPath);
            return ConvertInternal(scopeKey, fileName);
        }

        /// <summary>
        /// Converts back from a full short path to the original long name using registered mappings (per parent folder).
        /// </summary>
        public string RestoreLongName(string fullShortPath)
        {
            if (string.IsNullOrWhiteSpace(fullShortPath))
                throw new ArgumentException("Path cannot be null or whitespace.", nameof(fullShortPath));

            string fileName = ExtractFileName(fullShortPath);
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("Short file name is empty.", nameof(fullShortPath));

            string scopeKey = ExtractParentPathKey(fullShortPath);
            return RestoreInternal(scopeKey, fileName);
        }

        /// <summary>
        /// Alternative API: Provide parent path plus short file name to restore the original long name.
        /// </summary>
        public string RestoreLongName(string parentPath, string shortName)
        {
            if (parentPath == null)
                throw new ArgumentNullException(nameof(parentPath));
            if (string.IsNullOrWhiteSpace(shortName))
                throw new ArgumentException("Short file name cannot be null or whitespace.", nameof(shortName));

            string fileName = ExtractFileName(shortName);
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("Invalid short file name.", nameof(shortName));

            string scopeKey = NormalizePathKey(string.IsNullOrWhiteSpace(parentPath) ? string.Empty : parentPath);
            return RestoreInternal(scopeKey, fileName);
        }

        /// <summary>
        /// Cross-scope fallback: search ALL registered parent paths for a short name match.
        /// Used when the HTTP request path doesn't match the scope where mapping was stored.
        /// Returns the original long name if a unique match is found, otherwise returns shortName unchanged.
        /// </summary>
        public string RestoreFromAllScopes(string shortName)
        {
            if (string.IsNullOrWhiteSpace(shortName))
                return shortName;

            string fileName = ExtractFileName(shortName);
            if (string.IsNullOrEmpty(fileName))
                return shortName;

            // The whole search runs under the lock so no scope can change partway through the
            // scan.
            lock (_lockObj)
            {
                string foundLongName = null;
                bool conflict = false;

                int scopeCount = _byPath.Count;
                int totalMatches = 0;

                LogUtil.LogInfo($"RestoreFromAllScopes: searching for '{fileName}' in {scopeCount} scopes");

                foreach (var kvp in _byPath)
                {
                    string longName;
                    // A short name is ambiguous when it appears in several folders with different
                    // long names. The lookup then gives up instead of guessing.
                    if (kvp.Value.ShortToLong.TryGetValue(fileName, out longName))
                    {
                        totalMatches++;
                        LogUtil.LogInfo($"RestoreFromAllScopes: found '{fileName}' -> '{longName}' in scope '{kvp.Key}'");

                        if (foundLongName == null)
                        {
                            foundLongName = longName;
                        }
                        else if (!string.Equals(foundLongName, longName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Ambiguous: same short name maps to different long names in different scopes.
                            conflict = true;
                            LogUtil.LogInfo($"RestoreFromAllScopes: CONFLICT - same short name maps to different long names");
                            // Once a second distinct long name is found, the result can only be
                            // the unchanged short name, so scanning further adds nothing.
                            break;
                        }
                    }
                }

                LogUtil.LogInfo($"RestoreFromAllScopes: search complete - matches={totalMatches}, conflict={conflict}");

                // Returns the input unchanged both when nothing matched and when the match was
                // ambiguous; callers cannot tell these cases apart.
                return (foundLongName != null && !conflict) ? foundLongName : shortName;
            }
        }

        /// <summary>
        /// Tries to convert a full path to 8.3; returns false if the arguments are invalid.
        /// </summary>
        public bool TryConvertToShortName(string fullPath, out string shortName)
        {
            // Only ArgumentException is turned into false; any other exception still propagates.
            try
            {
                shortName = ConvertToShortName(fullPath);
                return true;
            }
            catch (ArgumentException)
            {
                shortName = null;
                return false;
            }
        }

        /// <summary>
        /// Tries to convert (parent folder + long file name) to 8.3 short name; returns false if the arguments are invalid.
        /// </summary>
        public bool TryConvertToShortName(string parentPath, string longFileName, out string shortName)
        {
            try
            {
                shortName = ConvertToShortName(parentPath, longFileName);
                return true;
            }
            catch (ArgumentException)
            {
                shortName = null;
                return false;
            }
        }

        /// <summary>
        /// Tries to restore the long name from a full short path; returns false if the arguments are invalid.
        /// </summary>
        public bool TryRestoreLongName(string fullShortPath, out string longName)
        {
            try
            {
                longName = RestoreLongName(fullShortPath);
                return true;
            }
            catch (ArgumentException)
            {
                longName = null;
                return false;
            }
        }

        /// <summary>
        /// Tries to restore the long name from (parent folder + short file name); returns false if the arguments are invalid.
        /// </summary>
        public bool TryRestoreLongName(string parentPath, string shortName, out string longName)
        {
            try
            {
                longName = RestoreLongName(parentPath, shortName);
                return true;
            }
            catch (ArgumentException)
            {
                longName = null;
                return false;
            }
        }

        /// <summary>
        /// Registers an explicit (authoritative) mapping from long file name to a specific 8.3 short name
        /// within the parent folder of the provided full path. Returns false on collision with a different existing mapping.
        /// </summary>
        public bool RegisterExplicitShortName(string fullLongPath, string explicitShortName)
        {
            if (string.IsNullOrWhiteSpace(fullLongPath))
                throw new ArgumentException("Path cannot be null or whitespace.", nameof(fullLongPath));
            if (string.IsNullOrWhiteSpace(explicitShortName))
                throw new ArgumentException("Explicit short name cannot be null or whitespace.", nameof(explicitShortName));

            string fileName = ExtractFileName(fullLongPath);
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("File name is empty in the path.", nameof(fullLongPath));

            string scopeKey = ExtractParentPathKey(fullLongPath);
            return RegisterInternal(scopeKey, fileName, explicitShortName);
        }

        /// <summary>
        /// Registers an explicit (authoritative) mapping using a long file name within a parent folder.
        /// Returns false on collision with a different existing mapping.
        /// </summary>
        public bool RegisterExplicitShortName(string parentPath, string longFileName, string explicitShortName)
        {
            if (parentPath == null)
                throw new ArgumentNullException(nameof(parentPath));
            if (string.IsNullOrWhiteSpace(longFileName))
                throw new ArgumentException("File name cannot be null or whitespace.", nameof(longFileName));
            if (string.IsNullOrWhiteSpace(explicitShortName))
                throw new ArgumentException("Explicit short name cannot be null or whitespace.", nameof(explicitShortName));

            string fileName = ExtractFileName(longFileName);
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("Invalid file name.", nameof(longFileName));

            // An ArgumentNullException from the null check above is also an ArgumentException, so
            // the Try wrappers return false for it too.
            string scopeKey = NormalizePathKey(string.IsNullOrWhiteSpace(parentPath) ? string.Empty : parentPath);
            return RegisterInternal(scopeKey, fileName, explicitShortName);
        }

        /// <summary>
        /// Registers a short name mapping without performing conversion logic.
        /// Used when the short name was determined externally (e.g. by WebDAVService).
        /// Updates the collision counter when collisionNumber >= 0 to prevent duplicate short-name generation.
        /// </summary>
        /// <param name="collisionNumber">
        /// Collision counter to set (6+ chars: 1-9, 7+ chars: 1-99, etc.).
        /// Use -1 for non-collision names (counter unchanged). Use 0 to auto-parse from ~N suffix.
        /// </param>
        /// <param name="familyBaseName">Normalized truncated base (e.g. "AAAAAA" for AAAAAA~2.txt). Used when collisionNumber != -1.</param>
        /// <param name="familyExt">Normalized extension (e.g. "TXT"). Used when collisionNumber != -1.</param>
        public bool RegisterShortNameDirect(string fullLongPath, string shortName,
            int collisionNumber = -1, string familyBaseName = null, string familyExt = null)
        {
            if (string.IsNullOrWhiteSpace(fullLongPath))
                throw new ArgumentException("Path cannot be null or whitespace.", nameof(fullLongPath));
            if (string.IsNullOrWhiteSpace(shortName))
                throw new ArgumentException("Short name cannot be null or whitespace.", nameof(shortName));

            string fileName = ExtractFileName(fullLongPath);
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("File name is empty in the path.", nameof(fullLongPath));

            string scopeKey = ExtractParentPathKey(fullLongPath);
            return RegisterDirectInternal(scopeKey, fileName, shortName, collisionNumber, familyBaseName, familyExt);
        }

        /// <summary>
        /// Registers a short name mapping without performing conversion logic.
        /// Used when the short name was determined externally (e.g. by WebDAVService).
        /// Updates the collision counter when collisionNumber >= 0 to prevent duplicate short-name generation.
        /// </summary>
        /// <param name="collisionNumber">
        /// Collision counter to set (6+ chars: 1-9, 7+ chars: 1-99, etc.).
        /// Use -1 for non-collision names (counter unchanged). Use 0 to auto-parse from ~N suffix.
        /// </param>
        /// <param name="familyBaseName">Normalized truncated base (e.g. "AAAAAA" for AAAAAA~2.txt). Used when collisionNumber != -1.</param>
        /// <param name="familyExt">Normalized extension (e.g. "TXT"). Used when collisionNumber != -1.</param>
        public bool RegisterShortNameDirect(string parentPath, string longFileName, string shortName,
            int collisionNumber = -1, string familyBaseName = null, string familyExt = null)
        {
            if (parentPath == null)
                throw new ArgumentNullException(nameof(parentPath));
            if (string.IsNullOrWhiteSpace(longFileName))
                throw new ArgumentException("File name cannot be null or whitespace.", nameof(longFileName));
            if (string.IsNullOrWhiteSpace(shortName))
                throw new ArgumentException("Short name cannot be null or whitespace.", nameof(shortName));

            string fileName = ExtractFileName(longFileName);
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("Invalid file name.", nameof(longFileName));

            string scopeKey = NormalizePathKey(string.IsNullOrWhiteSpace(parentPath) ? string.Empty : parentPath);
            return RegisterDirectInternal(scopeKey, fileName, shortName, collisionNumber, familyBaseName, familyExt);
        }

        /// <summary>
        /// Clears all stored long/short name mappings across all scopes.
        /// </summary>
        public void ClearMapping()
        {
            lock (_lockObj)
            {
                _byPath.Clear();
            }
        }

        /// <summary>
        /// Clears the mapping scope for a specific parent folder path.
        /// </summary>
        public void ClearMapping(string parentPath)
        {
            // A blank path is ignored rather than clearing the empty-string scope.
            if (string.IsNullOrWhiteSpace(parentPath))
                return;

            string scopeKey = NormalizePathKey(parentPath);
            lock (_lockObj)
            {
                _byPath.Remove(scopeKey);
            }
        }

        /// <summary>
        /// Synchronizes the mapping scope for a parent path, keeping only entries whose long names are in the supplied set.
        /// </summary>
        public void SyncMappings(string parentPath, HashSet<string> currentLongFileNames)
        {
            if (string.IsNullOrWhiteSpace(parentPath))
                return;
            if (currentLongFileNames == null)
                return;

            string scopeKey = NormalizePathKey(parentPath);

            lock (_lockObj)
            {
                PathScope scope;
                if (!_byPath.TryGetValue(scopeKey, out scope))
                    return;

                // Remove entries whose long names no longer exist
                var toRemove = new List<string>();
                foreach (var kvp in scope.LongToShort)
                {
                    if (!currentLongFileNames.Contains(kvp.Key))
                        toRemove.Add(kvp.Key);
                }

                // Removal is collected first and applied after the loop, because changing a
                // Dictionary while enumerating it throws.
                foreach (var longName in toRemove)
                {
                    string shortName;
                    if (scope.LongToShort.TryGetValue(longName, out shortName))
                    {
                        scope.LongToShort.Remove(longName);
                        scope.ShortToLong.Remove(shortName);
                    }
                }

                // Clean up empty scopes
                if (scope.LongToShort.Count == 0 && scope.ShortToLong.Count == 0)
                {
                    _byPath.Remove(scopeKey);
                }
            }
        }

        /// <summary>
        /// Removes a specific registered long/short mapping that matches the provided file name
        /// within the given parent folder. Works for both long->short and short->long entries.
        /// Returns true if any mapping was removed, false otherwise.
        /// </summary>
        public bool RemoveMapping(string parentPath, string fileName)
        {
            if (string.IsNullOrWhiteSpace(parentPath))
                return false;
            if (string.IsNullOrWhiteSpace(fileName))
                return false;

            string scopeKey = NormalizePathKey(parentPath);

            lock (_lockObj)
            {
                PathScope scope;
                if (!_byPath.TryGetValue(scopeKey, out scope))
                    return false;

                bool removed = false;

                // Case: fileName is the long name
                string shortName;
                // The same name can be a long name of one entry and the short name of another,
                // e.g. "README" mapped to itself; both checks run, so both entries may go.
                if (scope.LongToShort.TryGetValue(fileName, out shortName))
                {
                    scope.LongToShort.Remove(fileName);
                    scope.ShortToLong.Remove(shortName);
                    removed = true;
                }

                // Case: fileName is the short name
                string longName;
                if (scope.ShortToLong.TryGetValue(fileName, out longName))
                {
                    scope.ShortToLong.Remove(fileName);
                    scope.LongToShort.Remove(longName);
                    removed = true;
                }

                return removed;
            }
        }

        /// <summary>
        /// Returns a snapshot of all mappings across all scopes, keyed by full short path with the full long path as value.
        /// </summary>
        public IReadOnlyDictionary<string, string> GetAllMappings()
        {
            lock (_lockObj)
            {
                var snapshot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var scopeEntry in _byPath)
                {
                    foreach (var mapping in scopeEntry.Value.ShortToLong)
                    {
                        // Keys are joined with Path.Combine; since scope keys end in "\", "C:\a\"
                        // + "X~1.TXT" gives "C:\a\X~1.TXT".
                        string shortPath = Path.Combine(scopeEntry.Key, mapping.Key);
                        snapshot[shortPath] = Path.Combine(scopeEntry.Key, mapping.Value);
                    }
                }
                return snapshot;
            }
        }

        /// <summary>
        /// Returns a snapshot of the short->long mappings of a specific parent folder path.
        /// </summary>
        public IReadOnlyDictionary<string, string> GetAllMappings(string parentPath)
        {
            if (string.IsNullOrWhiteSpace(parentPath))
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string scopeKey = NormalizePathKey(parentPath);

            lock (_lockObj)
            {
                PathScope scope;
                if (_byPath.TryGetValue(scopeKey, out scope))
                    return new Dictionary<string, string>(scope.ShortToLong, StringComparer.OrdinalIgnoreCase);

                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Returns a snapshot of all parent folder paths that currently have 8.3 mappings.
        /// </summary>
        public IEnumerable<string> GetAllParentPaths()
        {
            lock (_lockObj)
            {
                // The list is copied inside the lock so callers can enumerate it while other
                // threads keep changing the map.
                return new List<string>(_byPath.Keys);
            }
        }

        private string ConvertInternal(string scopeKey, string originalFileName)
        {
            lock (_lockObj)
            {
                // Calling convert creates the scope even when it only returns an existing mapping.
                PathScope scope = GetOrCreateScope(scopeKey);
                string shortName;
                // A long name already seen in this folder always gets the same short name back,
                // which keeps results stable across calls.
                if (scope.LongToShort.TryGetValue(originalFileName, out shortName))
                    return shortName;

                string baseName, ext;
                SplitNameAndExtension(originalFileName, out baseName, out ext);
                string normalizedSn = SanitizeAndStripDots(baseName).ToUpperInvariant();
                string normalizedSe = SanitizeName(ext).ToUpperInvariant();

                // Example: "Report2024.docx" gives base "REPORT2024", which is 10 characters, so
                // it is truncated to "REPORT" and numbered as "REPORT~1.DOCX". The extension is
                // not cut to 3 characters.
                bool forceNumericTail = normalizedSn.Length > MaxNameLength;
                // Invalid characters are checked on the raw parts, so "my file.txt" is forced to a
                // numbered name even though sanitizing leaves "MYFILE" short enough.
                bool hasInvalidChars = HasInvalidChars(baseName) || HasInvalidChars(ext);
                bool forceNumeric = forceNumericTail || hasInvalidChars;

                string baseNameTruncated = forceNumeric ? TruncateForShortName(normalizedSn) : normalizedSn;
                string extPart = normalizedSe;

                if (!forceNumeric)
                {
                    shortName = BuildShortName(normalizedSn, normalizedSe);
                    // A name that already fits is used as-is only when no other long name in this
                    // folder owns it; otherwise it falls through to numbering.
                    if (!scope.ShortToLong.ContainsKey(shortName))
                    {
                        scope.ShortToLong[shortName] = originalFileName;
                        scope.LongToShort[originalFileName] = shortName;
                        return shortName;
                    }
                }

                // Build the base name for this family (after truncation)
                string familyKey = (baseNameTruncated ?? string.Empty) + "|" + (extPart ?? string.Empty);

                int lastUsed;
                if (!scope.CollisionCount.TryGetValue(familyKey, out lastUsed))
                    lastUsed = 0;

                // Find the first free N starting from lastUsed+1.
                int number = lastUsed;

                // The search starts after the last N used, so a freed number is not reused. It
                // also skips any N taken by a registered name. When N reaches 10, the base shrinks
                // to 5 characters, e.g. "REPOR~10".
                do
                {
                    number++;
                    shortName = BuildShortNameWithNumber(baseNameTruncated, extPart, number);
                } while (scope.ShortToLong.ContainsKey(shortName));

                scope.ShortToLong[shortName] = originalFileName;
                scope.LongToShort[originalFileName] = shortName;
                // Stores the number actually used, which may be higher than lastUsed + 1 when
                // numbers were skipped.
                scope.CollisionCount[familyKey] = number;

                return shortName;
            }
        }

        /// <summary>
        /// Registers a long filename under an existing canonical 8.3 short name.
        /// Used by runtime membership checks so remote long names update state without changing the 8.3 identity.
        /// </summary>
        public bool RegisterLongName(string parentPath, string longName, string shortName)
        {
            if (string.IsNullOrEmpty(parentPath)) return false;
            if (string.IsNullOrEmpty(longName)) return false;
            if (string.IsNullOrEmpty(shortName)) return false;

            string scopeKey = NormalizePathKey(parentPath);
            // A blank parent returns false here instead of throwing, unlike the public Register
            // overloads.
            return RegisterInternal(scopeKey, longName, shortName);
        }

        private bool RegisterInternal(string scopeKey, string originalFileName, string explicitShortName)
        {
            lock (_lockObj)
            {
                PathScope scope = GetOrCreateScope(scopeKey);

                if (string.IsNullOrEmpty(explicitShortName))
                    throw new ArgumentException("Explicit short name cannot be empty.", nameof(explicitShortName));

                // Cannot overwrite an existing different mapping
                string existingShort;
                // Comparison here is ordinal and case-sensitive, but the dictionaries ignore case.
                // Re-registering "a~1.txt" over "A~1.TXT" is therefore rejected as a different
                // mapping.
                if (scope.LongToShort.TryGetValue(originalFileName, out existingShort) &&
                    !string.Equals(existingShort, explicitShortName, StringComparison.Ordinal))
                {
                    return false;
                }

                // Cannot take a short name owned by a different long name
                string owner;
                if (scope.ShortToLong.TryGetValue(explicitShortName, out owner) &&
                    !string.Equals(owner, originalFileName, StringComparison.Ordinal))
                {
                    return false;
                }

                // Already identical entry
                if (string.Equals(existingShort, explicitShortName, StringComparison.Ordinal))
                    return true;

                // Apply explicit mapping: points short -> long explicitly and long -> short explicitly
                scope.ShortToLong[explicitShortName] = originalFileName;
                scope.LongToShort[originalFileName] = explicitShortName;

                // Update CollisionCount so future ConvertToShortName calls for the same family
                // pick up from the correct counter and don't collide with this historical entry.
                string sBase, sExt;
                SplitNameAndExtension(explicitShortName, out sBase, out sExt);
                int num;
                string suffixBase;
                // When the explicit name has a "~N" tail, its family counter is raised to at least
                // N so later conversions do not hand out the same number.
                if (TryParseCollisionNumber(sBase, out num, out suffixBase))
                {
                    // Parsed from "REPORT~3.DOCX": family "REPORT|DOCX" with counter 3. Truncation
                    // matches ConvertInternal only for bases longer than 8 characters.
                    string fs = TruncateForShortName(SanitizeAndStripDots(suffixBase).ToUpperInvariant());
                    string fe = SanitizeName(sExt).ToUpperInvariant();
                    if (fs == null) fs = string.Empty;
                    string fk = fs + "|" + (fe ?? string.Empty);
                    int current;
                    if (!scope.CollisionCount.TryGetValue(fk, out current) || num > current)
                        scope.CollisionCount[fk] = num;
                }

                return true;
            }
        }

        /// <summary>
        /// Registers a short-name mapping without generating it from the long name.
        /// Used when the short name was determined externally (e.g. returned by the WebDAV service).
        /// Updates CollisionCount when collisionNumber >= 0, keeping counters in sync across instances.
        /// </summary>
        /// <param name="collisionNumber">
        /// Collision counter to set (6+ chars: 1-9, 7+ chars: 1-99, etc.).
        /// Use -1 for non-collision names (counter unchanged). Use 0 to auto-parse from ~N suffix.
        /// </param>
        /// <param name="familyBaseName">Normalized truncated base (e.g. "AAAAAA" for AAAAAA~2.txt). Used when collisionNumber != -1.</param>
        /// <param name="familyExt">Normalized extension (e.g. "TXT"). Used when collisionNumber != -1.</param>
        private bool RegisterDirectInternal(string scopeKey, string originalFileName, string shortName,
            int collisionNumber, string familyBaseName, string familyExt)
        {
            lock (_lockObj)
            {
                PathScope scope = GetOrCreateScope(scopeKey);

                // Cannot overwrite an existing different mapping
                string existingShort;
                if (scope.LongToShort.TryGetValue(originalFileName, out existingShort) &&
                    !string.Equals(existingShort, shortName, StringComparison.Ordinal))
                {
                    return false;
                }

                // Cannot take a short name owned by a different long name
                string owner;
                if (scope.ShortToLong.TryGetValue(shortName, out owner) &&
                    !string.Equals(owner, originalFileName, StringComparison.Ordinal))
                {
                    return false;
                }

                // Already identical entry
                if (string.Equals(existingShort, shortName, StringComparison.Ordinal))
                    return true;

                // Apply explicit mapping
                scope.ShortToLong[shortName] = originalFileName;
                scope.LongToShort[originalFileName] = shortName;

                // Update CollisionCount when collisionNumber >= 0.
                // collisionNumber=0: parse from name suffix ~N.
                // collisionNumber>0: use as-is (external generator is authoritative).
                // familyBaseName and familyExt: if provided directly, use them.
                // Otherwise derive from the short name itself (always truncated in 8.3).
                if (collisionNumber >= 0)
                {
                    string fk = familyBaseName;
                    string fe = familyExt;
                    // Family parts are derived only when both are missing. If just one is
                    // supplied, the other stays null and turns into an empty string in the key.
                    if (string.IsNullOrEmpty(fk) && string.IsNullOrEmpty(fe))
                    {
                        // Derive family from the short name (always in truncated 8.3 form)
                        string sBase, sExt;
                        SplitNameAndExtension(shortName, out sBase, out sExt);
                        fe = sExt;

                        int num;
                        string suffixBase;
                        if (TryParseCollisionNumber(sBase, out num, out suffixBase))
                        {
                            if (collisionNumber == 0)
                                collisionNumber = num;
                            // The derived parts are not upper-cased or sanitized here, so they
                            // match ConvertInternal's keys only when the short name is already in
                            // canonical form.
                            fk = TruncateForShortName(suffixBase);
                        }
                        else
                        {
                            fk = TruncateForShortName(sBase);
                        }
                    }

                    if (fk != null)
                    {
                        string famKey = (fk ?? string.Empty) + "|" + (fe ?? string.Empty);
                        int current;
                        // The counter only ever grows, so an older or smaller number never lowers
                        // it.
                        if (!scope.CollisionCount.TryGetValue(famKey, out current) || collisionNumber > current)
                            scope.CollisionCount[famKey] = collisionNumber;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Parses a collision number from a family base name that contains a "~N" suffix.
        /// E.g. "AAAAAA~2" -> collisionNumber=2, familyBase="AAAAAA".
        /// No regex — uses LastIndexOf and int.TryParse.
        /// </summary>
        private static bool TryParseCollisionNumber(string normalizedSnName, out int collisionNumber, out string familyBase)
        {
            collisionNumber = 0;
            familyBase = null;
            if (string.IsNullOrEmpty(normalizedSnName)) return false;

            // Find the last '~' that is NOT at the start
            int tildeIdx = normalizedSnName.LastIndexOf('~');
            // A tilde at index 0 or at the end has no usable base or digits, so it is not treated
            // as a collision suffix.
            if (tildeIdx < 1) return false;
            if (tildeIdx == normalizedSnName.Length - 1) return false;

            string digitsPart = normalizedSnName.Substring(tildeIdx + 1);
            if (string.IsNullOrEmpty(digitsPart)) return false;

            // NumberStyles.None accepts plain digits only, so signs, spaces and separators fail.
            // Values beyond int range also return false.
            if (!int.TryParse(digitsPart, NumberStyles.None, CultureInfo.InvariantCulture, out collisionNumber))
                return false;
            if (collisionNumber <= 0) return false;

            familyBase = normalizedSnName.Substring(0, tildeIdx);
            return true;
        }

        private string RestoreInternal(string scopeKey, string shortName)
        {
            lock (_lockObj)
            {
                PathScope scope;
                string originalName;
                if (_byPath.TryGetValue(scopeKey, out scope) &&
                    scope.ShortToLong.TryGetValue(shortName, out originalName))
                {
                    return originalName;
                }

                // Return the incoming shortName unchanged when no mapping exists
                return shortName;
            }
        }

        /// <summary>
        /// Callers must hold _lockObj; this method mutates _byPath without taking the lock itself.
        /// </summary>
        private PathScope GetOrCreateScope(string scopeKey)
        {
            PathScope scope;
            if (!_byPath.TryGetValue(scopeKey, out scope))
            {
                scope = new PathScope();
                _byPath[scopeKey] = scope;
            }
            return scope;
        }

        private static string NormalizePathKey(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            // Forward slashes are made backslashes so "a/b" and "a\b" land in the same scope.
            string trimmed = path.Replace('/', '\\').Trim();

            // Collapse trailing separators into a single one
            if (trimmed.Length > 0)
            {
                int end = trimmed.Length;
                while (end > 0 && trimmed[end - 1] == '\\') end--;
                if (end < trimmed.Length)
                    trimmed = end == 0 ? "\\" : trimmed.Substring(0, end) + "\\";
            }

            // Drive root: "C:\" or "C:"
            if (trimmed.Length == 2 && trimmed[1] == ':') return trimmed + "\\";
            if (trimmed == "\\" || trimmed == "\\\\") return trimmed;

            // Ensure trailing separator for deterministic prefix matching
            if (!trimmed.EndsWith("\\", StringComparison.Ordinal)) trimmed += "\\";

            // Collapse multiple consecutive separator (except "\\" UNC root prefix)
            int start = trimmed.Length;
            // Backslashes inside the path, such as "a\\b", are not collapsed here; only trailing
            // runs are examined.
            while (start > 1 && trimmed[start - 1] == '\\' && trimmed[start - 2] == '\\') { if (start == 2) break; start--; }
            if (start < trimmed.Length)
                trimmed = trimmed.Substring(0, start) + "\\";

            return trimmed;
        }

        private static string ExtractParentPathKey(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return string.Empty;
            string fileName = ExtractFileName(fullPath);
            if (string.IsNullOrEmpty(fileName)) return NormalizePathKey(fullPath);
            // Works by length, so the parent keeps its original separators, e.g. "C:/x/f.txt"
            // gives "C:/x/", which is then normalized to "C:\x\".
            int parentLen = fullPath.Length - fileName.Length;
            if (parentLen <= 0) return string.Empty;
            return NormalizePathKey(fullPath.Substring(0, parentLen));
        }

        private static void SplitNameAndExtension(string fileName, out string namePart, out string extensionPart)
        {
            int lastDot = fileName.LastIndexOf('.');

            // Leading dot only: ".hiddenfile" -> name="", ext="hiddenfile"
            if (lastDot == 0)
            {
                namePart = string.Empty;
                extensionPart = fileName.Length > 1 ? fileName.Substring(1) : string.Empty;
                return;
            }

            // No dot: no extension
            if (lastDot <= 0)
            {
                namePart = fileName;
                extensionPart = string.Empty;
                return;
            }

            // Check for composite double extensions like .tar.gz, .cpio.gz, .tar.bz2
            // Use substring comparison instead of regex for better performance on hot path
            int secondLastDot = fileName.LastIndexOf('.', lastDot - 1);
            if (secondLastDot >= 0)
            {
                int compositeLen = fileName.Length - secondLastDot;
                // Quick length filter before string comparison
                if (compositeLen >= 6 && compositeLen <= 12 && lastDot - secondLastDot > 1)
                {
                    string candidate = fileName.Substring(secondLastDot, compositeLen);
                    if (CompositeDoubleExtensions.Contains(candidate))
                    {
                        namePart = fileName.Substring(0, secondLastDot);
                        // Example: "backup.tar.gz" gives name "backup" and extension "tar.gz", so
                        // the short name keeps "TAR.GZ" including its dot.
                        extensionPart = fileName.Substring(secondLastDot + 1);
                        return;
                    }
                }
            }

            // Default single-extension split
            namePart = fileName.Substring(0, lastDot);
            extensionPart = fileName.Substring(lastDot + 1);
        }

        /// <summary>
        /// Extracts filename from a path or name without Path.GetFileName.
        /// </summary>
        private static string ExtractFileName(string pathOrName)
        {
            if (string.IsNullOrEmpty(pathOrName)) return pathOrName;
            // Both separator characters are checked, so a name like "a/b" yields "b" and a
            // trailing separator yields an empty string.
            int idx = pathOrName.LastIndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            if (idx < 0) return pathOrName;
            if (idx == pathOrName.Length - 1) return string.Empty;
            return pathOrName.Substring(idx + 1);
        }

        /// <summary>
        /// Single-pass sanitization with pre-computed lookup table.
        /// </summary>
        private static string SanitizeName(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;

            var sb = new StringBuilder(input.Length);
            string baseString = input;
            foreach (var ch in baseString)
            {
                if (!IsInvalidChar(ch))
                    sb.Append(ch);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Strips dots and invalid characters in one pass.
        /// </summary>
        private static string SanitizeAndStripDots(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;

            var sb = new StringBuilder(input.Length);
            string baseString = input;
            foreach (var ch in baseString)
            {
                // Dots are stripped only from the name part; the extension keeps its inner dots
                // for composite extensions.
                if (ch != '.' && !IsInvalidChar(ch))
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        private static bool HasInvalidChars(string input)
        {
            if (string.IsNullOrEmpty(input)) return false;
            foreach (var ch in input)
            {
                if (IsInvalidChar(ch)) return true;
            }
            return false;
        }

        /// <summary>
        /// O(1) invalid-char lookup instead of string.Contains.
        /// </summary>
        private static bool IsInvalidChar(char c)
        {
            return c < 256 && InvalidCharLookup[(int)c];
        }

        private static string TruncateForShortName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            if (name.Length <= MaxNameLength) return name;
            // Names of exactly 8 characters are kept whole; only longer ones drop to 6.
            return name.Substring(0, Math.Min(TruncatedNameBaseLength, name.Length));
        }

        /// <summary>
        /// Build 8.3 name as Base + "." + Ext without string.Format.
        /// </summary>
        private static string BuildShortName(string name, string ext)
        {
            if (string.IsNullOrEmpty(ext)) return name;
            return name + "." + ext;
        }

        /// <summary>
        /// Builds 8.3 name with tilde suffix, truncating the base so Base + "~" + N fits in 8 name characters.
        /// Example: "ABCDEF" -> "ABCDEF~1.TXT", "A" -> "A~1.TXT", "AB" -> "AB~1.TXT"
        /// </summary>
        private static string BuildShortNameWithNumber(string baseName, string ext, int number)
        {
            string suffix = "~" + number;
            // Digits eat into the base: "~1" allows 6 characters, "~10" allows 5, "~1000000"
            // allows none.
            int maxBaseLen = Math.Max(0, MaxNameLength - suffix.Length);
            string truncatedBase = (baseName.Length > maxBaseLen && maxBaseLen > 0)
                ? baseName.Substring(0, maxBaseLen)
                : (maxBaseLen == 0 ? string.Empty : baseName);
            string name = truncatedBase + suffix;
            // Only reached once the suffix alone is longer than 8 characters, i.e. when N has 8 or
            // more digits.
            if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);

            if (string.IsNullOrEmpty(ext)) return name;
            return name + "." + ext;
        }
    }
}
