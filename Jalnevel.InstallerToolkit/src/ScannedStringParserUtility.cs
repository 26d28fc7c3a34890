/*
 * Turns a raw scanned code into a ScannedData record, recovering text that arrived through a
 * non-QWERTY keyboard layout. ParseSerialString first looks for the comma-separated s:/p: format,
 * either plain or with a second character that one of four layout tables turns back into ':'. It
 * converts the string with that table and splits it in SetDataFromString. Otherwise it tests the
 * raw string, then each layout conversion in turn, against six regex lists from
 * AppVersionChecker.Instance, and keeps the first attempt that matches anything. The four tables
 * are built on first use and cached in static fields shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Jalnevel.InstallerToolkit
{
    public static class ScannedStringParserUtility
    {
        /// <summary>
        /// Cached layout tables, null until the matching Get...Dictionary call fills them; each
        /// maps a character's numeric code to the character that replaces it.
        /// </summary>
        static Dictionary<int, char> azertyDict;
        static Dictionary<int, char> qwertzDict;
        static Dictionary<int, char> italianDict;
        static Dictionary<int, char> spanishDict;

        public static ScannedData ParseSerialString(string scannedString)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ParseSerialString: scanned string: " + scannedString);
            // d stays null unless a new-format prefix matched, and null is the signal to fall back
            // to the regex path below.
            ScannedData d = null;

            //newer scanner codes that we made
            string scanStrLowerCaseFirst = scannedString;
            // Only the first character is lowercased, so "S:" and "s:" both take the new-format
            // path; an empty string skips this and falls to the regex path, and a null string
            // throws at Length.
            if (scannedString.Length > 0)
            {
                scanStrLowerCaseFirst = scannedString[0].ToString().ToLower() + scannedString.Substring(1, scannedString.Length - 1);
            }
            // Prefix checks are ordinal and case-sensitive after that first character, so the
            // layout-specific second characters must match exactly.
            if (scanStrLowerCaseFirst.StartsWith("s:", StringComparison.Ordinal) ||
               scanStrLowerCaseFirst.StartsWith("p:", StringComparison.Ordinal))
            {
                // Plain prefix: parsed directly with no table, so every character keeps its
                // scanned value.
                d = SetDataFromString(scanStrLowerCaseFirst);
            }
            //for italian qwerty:
            else if (scanStrLowerCaseFirst.StartsWith("sç", StringComparison.Ordinal) ||
                scanStrLowerCaseFirst.StartsWith("pç", StringComparison.Ordinal))
            {
                // The lowercased string, not the raw one, is converted; the Italian table maps
                // this prefix's second character to ':', so SetDataFromString receives "s:" or
                // "p:".
                d = SetDataFromString(qwertyFromItalianQwertyString(scanStrLowerCaseFirst));
            }
            //for qwertz:
            else if (scanStrLowerCaseFirst.StartsWith("sÖ", StringComparison.Ordinal) ||
                scanStrLowerCaseFirst.StartsWith("pÖ", StringComparison.Ordinal))
            {
                // Same idea for the QWERTZ table, which yields ':' for this prefix's second
                // character.
                d = SetDataFromString(qwertyFromQwertzString(scanStrLowerCaseFirst));
            }
            //for azerty:
            else if (scanStrLowerCaseFirst.StartsWith("sM", StringComparison.Ordinal) ||
                scanStrLowerCaseFirst.StartsWith("pM", StringComparison.Ordinal))
            {
                // For AZERTY the second character is 'M', which that table turns into ':'.
                d = SetDataFromString(qwertyFromAzertyString(scanStrLowerCaseFirst));
            }
            //for spanish qwerty:
            else if (scanStrLowerCaseFirst.StartsWith("sÑ", StringComparison.Ordinal) ||
                scanStrLowerCaseFirst.StartsWith("pÑ", StringComparison.Ordinal))
            {
                // The Spanish table likewise yields ':' for this prefix's second character.
                d = SetDataFromString(qwertyFromSpanishString(scanStrLowerCaseFirst));
            }

            // In the new format, success means an s: token with a non-empty value was found; a
            // part number alone leaves ScanSuccessful false.
            if (d != null)
            {
                d.ScanSuccessful = !String.IsNullOrEmpty(d.PcuSerialNumber);
            }
            else
            {
                //older scanner codes
                d = new ScannedData();
                // These receive the six serial fields from whichever attempt runs last.
                string envoySerial;
                string pcuSerial;
                string acbSerial;
                string acmSerial;
                string pvSerial;
                string nsrSerial;
                // Starts as the raw string, so when the first attempt matches, RawConverted
                // reports the input itself.
                String convertedStr = scannedString;
                // The raw string is tried before any conversion because the tables are not
                // identity maps. For example, the AZERTY table turns code 97 into 'q', so
                // converting plain text first could spoil a match that would otherwise succeed.
                bool match = validateScanUsingRegexLists(scannedString, out envoySerial, out pcuSerial, out acbSerial, out acmSerial, out pvSerial, out nsrSerial);

                if (!match)
                {
                    // Each fallback converts the original scannedString, not the previous
                    // conversion, in the fixed order Italian, QWERTZ, AZERTY, Spanish; the first
                    // layout whose result matches any list wins, and later layouts are not tried.
                    convertedStr = qwertyFromItalianQwertyString(scannedString);
                    match = validateScanUsingRegexLists(convertedStr, out envoySerial, out pcuSerial, out acbSerial, out acmSerial, out pvSerial, out nsrSerial);
                    if (!match)
                    {
                        convertedStr = qwertyFromQwertzString(scannedString);
                        match = validateScanUsingRegexLists(convertedStr, out envoySerial, out pcuSerial, out acbSerial, out acmSerial, out pvSerial, out nsrSerial);
                        if (!match)
                        {
                            convertedStr = qwertyFromAzertyString(scannedString);
                            match = validateScanUsingRegexLists(convertedStr, out envoySerial, out pcuSerial, out acbSerial, out acmSerial, out pvSerial, out nsrSerial);

                            if (!match)
                            {
                                convertedStr = qwertyFromSpanishString(scannedString);
                                match = validateScanUsingRegexLists(convertedStr, out envoySerial, out pcuSerial, out acbSerial, out acmSerial, out pvSerial, out nsrSerial);
                            }
                        }
                    }
                }
                // The out values come from the last attempt made, which is the one that matched,
                // and RawConverted holds the exact string those regexes matched.
                if (match)
                {
                    d.EnvoySerialNumber = envoySerial;
                    d.PcuSerialNumber = pcuSerial;
                    d.AcbSerialNumber = acbSerial;
                    d.AcmSerialNumber = acmSerial;
                    d.PvSerialNumber = pvSerial;
                    d.NsrSerialNumber = nsrSerial;
                    d.RawConverted = convertedStr;
                    d.ScanSuccessful = true;
                }
                else
                {
                    // No serial field is filled, and RawConverted stays unset on this path.
                    d.ScanSuccessful = false;
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Could not decode this:" + scannedString);
                }

            }

            // Set on every path, so RawData always holds the untouched input whatever the outcome.
            d.RawData = scannedString;
            return d;
        }

        /// <summary>
        /// Builds the AZERTY table once and returns the cached instance afterwards. Only in this
        /// table do the digits come from other codes: key 224 gives '0' and key 38 gives '1'.
        /// Several letters are swapped as well: keys 81 and 65 give 'A' and 'Q', keys 90 and 87
        /// give 'W' and 'Z', and key 44 gives 'm'. Keys must stay unique, since Dictionary.Add
        /// throws ArgumentException on a duplicate and the partly filled table would already be
        /// cached.
        /// </summary>
        private static Dictionary<int, char> GetAZERTYDictionary()
        {
            // The null check is the only guard, so the table is filled the first time any
            // conversion needs it and then shared by all later calls.
            if (azertyDict == null)
            {
                azertyDict = new Dictionary<int, char>();
                azertyDict.Add(32, ' ');
                azertyDict.Add(49, '!');
                azertyDict.Add(37, '\"');
                azertyDict.Add(51, '#');
                azertyDict.Add(52, '$');
                azertyDict.Add(53, '%');
                azertyDict.Add(55, '&');
                azertyDict.Add(249, '\'');
                azertyDict.Add(57, '(');
                azertyDict.Add(48, ')');
                azertyDict.Add(56, '*');
                azertyDict.Add(43, '+');
                azertyDict.Add(59, ',');
                azertyDict.Add(41, '-');
                azertyDict.Add(58, '.');
                azertyDict.Add(33, '/');
                azertyDict.Add(224, '0');
                azertyDict.Add(38, '1');
                azertyDict.Add(233, '2');
                azertyDict.Add(34, '3');
                azertyDict.Add(39, '4');
                azertyDict.Add(40, '5');
                azertyDict.Add(45, '6');
                azertyDict.Add(232, '7');
                azertyDict.Add(95, '8');
                azertyDict.Add(231, '9');
                azertyDict.Add(77, ':');
                azertyDict.Add(109, ';');
                azertyDict.Add(46, '<');
                azertyDict.Add(61, '=');
                azertyDict.Add(47, '>');
                azertyDict.Add(167, '?');
                azertyDict.Add(50, '@');
                azertyDict.Add(81, 'A');
                azertyDict.Add(66, 'B');
                azertyDict.Add(67, 'C');
                azertyDict.Add(68, 'D');
                azertyDict.Add(69, 'E');
                azertyDict.Add(70, 'F');
                azertyDict.Add(71, 'G');
                azertyDict.Add(72, 'H');
                azertyDict.Add(73, 'I');
                azertyDict.Add(74, 'J');
                azertyDict.Add(75, 'K');
                azertyDict.Add(76, 'L');
                azertyDict.Add(63, 'M');
                azertyDict.Add(78, 'N');
                azertyDict.Add(79, 'O');
                azertyDict.Add(80, 'P');
                azertyDict.Add(65, 'Q');
                azertyDict.Add(82, 'R');
                azertyDict.Add(83, 'S');
                azertyDict.Add(84, 'T');
                azertyDict.Add(85, 'U');
                azertyDict.Add(86, 'V');
                azertyDict.Add(90, 'W');
                azertyDict.Add(88, 'X');
                azertyDict.Add(89, 'Y');
                azertyDict.Add(87, 'Z');
                azertyDict.Add(710, '[');
                azertyDict.Add(42, '\\');
                azertyDict.Add(36, ']');
                azertyDict.Add(54, '^');
                azertyDict.Add(176, '_');
                azertyDict.Add(178, '`');
                azertyDict.Add(113, 'a');
                azertyDict.Add(98, 'b');
                azertyDict.Add(99, 'c');
                azertyDict.Add(100, 'd');
                azertyDict.Add(101, 'e');
                azertyDict.Add(102, 'f');
                azertyDict.Add(103, 'g');
                azertyDict.Add(104, 'h');
                azertyDict.Add(105, 'i');
                azertyDict.Add(106, 'j');
                azertyDict.Add(107, 'k');
                azertyDict.Add(108, 'l');
                azertyDict.Add(44, 'm');
                azertyDict.Add(110, 'n');
                azertyDict.Add(111, 'o');
                azertyDict.Add(112, 'p');
                azertyDict.Add(97, 'q');
                azertyDict.Add(114, 'r');
                azertyDict.Add(115, 's');
                azertyDict.Add(116, 't');
                azertyDict.Add(117, 'u');
                azertyDict.Add(118, 'v');
                azertyDict.Add(122, 'w');
                azertyDict.Add(120, 'x');
                azertyDict.Add(121, 'y');
                azertyDict.Add(119, 'z');
                azertyDict.Add(168, '{');
                azertyDict.Add(181, '|');
                azertyDict.Add(163, '}');
            }
            return azertyDict;
        }


        /// <summary>
        /// QWERTZ table, cached the same way: digits and most letters map to themselves, but keys
        /// 89/90 and 121/122 swap so 'Y' and 'Z' (and their lowercase forms) trade places.
        /// Punctuation keys are remapped more widely, e.g. key 214 gives ':'.
        /// </summary>
        private static Dictionary<int, char> GetQWERTZDictionary()
        {
            if (qwertzDict == null)
            {
                qwertzDict = new Dictionary<int, char>();
                qwertzDict.Add(32, ' ');
                qwertzDict.Add(33, '!');
                qwertzDict.Add(196, '\"');
                qwertzDict.Add(167, '#');
                qwertzDict.Add(36, '$');
                qwertzDict.Add(37, '%');
                qwertzDict.Add(47, '&');
                qwertzDict.Add(228, '\'');
                qwertzDict.Add(41, '(');
                qwertzDict.Add(61, ')');
                qwertzDict.Add(40, '*');
                qwertzDict.Add(715, '+');
                qwertzDict.Add(44, ',');
                qwertzDict.Add(223, '-');
                qwertzDict.Add(46, '.');
                qwertzDict.Add(45, '/');
                qwertzDict.Add(48, '0');
                qwertzDict.Add(49, '1');
                qwertzDict.Add(50, '2');
                qwertzDict.Add(51, '3');
                qwertzDict.Add(52, '4');
                qwertzDict.Add(53, '5');
                qwertzDict.Add(54, '6');
                qwertzDict.Add(55, '7');
                qwertzDict.Add(56, '8');
                qwertzDict.Add(57, '9');
                qwertzDict.Add(214, ':');
                qwertzDict.Add(246, ';');
                qwertzDict.Add(59, '<');
                qwertzDict.Add(180, '=');
                qwertzDict.Add(58, '>');
                qwertzDict.Add(95, '?');
                qwertzDict.Add(34, '@');
                qwertzDict.Add(65, 'A');
                qwertzDict.Add(66, 'B');
                qwertzDict.Add(67, 'C');
                qwertzDict.Add(68, 'D');
                qwertzDict.Add(69, 'E');
                qwertzDict.Add(70, 'F');
                qwertzDict.Add(71, 'G');
                qwertzDict.Add(72, 'H');
                qwertzDict.Add(73, 'I');
                qwertzDict.Add(74, 'J');
                qwertzDict.Add(75, 'K');
                qwertzDict.Add(76, 'L');
                qwertzDict.Add(77, 'M');
                qwertzDict.Add(78, 'N');
                qwertzDict.Add(79, 'O');
                qwertzDict.Add(80, 'P');
                qwertzDict.Add(81, 'Q');
                qwertzDict.Add(82, 'R');
                qwertzDict.Add(83, 'S');
                qwertzDict.Add(84, 'T');
                qwertzDict.Add(85, 'U');
                qwertzDict.Add(86, 'V');
                qwertzDict.Add(87, 'W');
                qwertzDict.Add(88, 'X');
                qwertzDict.Add(90, 'Y');
                qwertzDict.Add(89, 'Z');
                qwertzDict.Add(252, '[');
                qwertzDict.Add(35, '\\');
                qwertzDict.Add(43, ']');
                qwertzDict.Add(38, '^');
                qwertzDict.Add(63, '_');
                qwertzDict.Add(94, '`');
                qwertzDict.Add(97, 'a');
                qwertzDict.Add(98, 'b');
                qwertzDict.Add(99, 'c');
                qwertzDict.Add(100, 'd');
                qwertzDict.Add(101, 'e');
                qwertzDict.Add(102, 'f');
                qwertzDict.Add(103, 'g');
                qwertzDict.Add(104, 'h');
                qwertzDict.Add(105, 'i');
                qwertzDict.Add(106, 'j');
                qwertzDict.Add(107, 'k');
                qwertzDict.Add(108, 'l');
                qwertzDict.Add(109, 'm');
                qwertzDict.Add(110, 'n');
                qwertzDict.Add(111, 'o');
                qwertzDict.Add(112, 'p');
                qwertzDict.Add(113, 'q');
                qwertzDict.Add(114, 'r');
                qwertzDict.Add(115, 's');
                qwertzDict.Add(116, 't');
                qwertzDict.Add(117, 'u');
                qwertzDict.Add(118, 'v');
                qwertzDict.Add(119, 'w');
                qwertzDict.Add(120, 'x');
                qwertzDict.Add(122, 'y');
                qwertzDict.Add(121, 'z');
                qwertzDict.Add(220, '{');
                qwertzDict.Add(39, '|');
                qwertzDict.Add(42, '}');
                qwertzDict.Add(176, '~');
            }
            return qwertzDict;
        }

        /// <summary>
        /// Italian table, cached the same way: letters, digits and space map to themselves, so only
        /// punctuation is rewritten, e.g. key 231 gives ':' and key 92 gives '`'.
        /// </summary>
        private static Dictionary<int, char> GetItalianDictionary()
        {
            if (italianDict == null)
            {
                italianDict = new Dictionary<int, char>();
                italianDict.Add(32, ' ');
                italianDict.Add(33, '!');
                italianDict.Add(176, '\"');
                italianDict.Add(163, '#');
                italianDict.Add(36, '$');
                italianDict.Add(37, '%');
                italianDict.Add(47, '&');
                italianDict.Add(224, '\'');
                italianDict.Add(41, '(');
                italianDict.Add(61, ')');
                italianDict.Add(40, '*');
                italianDict.Add(94, '+');
                italianDict.Add(44, ',');
                italianDict.Add(39, '-');
                italianDict.Add(46, '.');
                italianDict.Add(45, '/');
                italianDict.Add(48, '0');
                italianDict.Add(49, '1');
                italianDict.Add(50, '2');
                italianDict.Add(51, '3');
                italianDict.Add(52, '4');
                italianDict.Add(53, '5');
                italianDict.Add(54, '6');
                italianDict.Add(55, '7');
                italianDict.Add(56, '8');
                italianDict.Add(57, '9');
                italianDict.Add(231, ':');
                italianDict.Add(242, ';');
                italianDict.Add(59, '<');
                italianDict.Add(236, '=');
                italianDict.Add(58, '>');
                italianDict.Add(95, '?');
                italianDict.Add(34, '@');
                italianDict.Add(65, 'A');
                italianDict.Add(66, 'B');
                italianDict.Add(67, 'C');
                italianDict.Add(68, 'D');
                italianDict.Add(69, 'E');
                italianDict.Add(70, 'F');
                italianDict.Add(71, 'G');
                italianDict.Add(72, 'H');
                italianDict.Add(73, 'I');
                italianDict.Add(74, 'J');
                italianDict.Add(75, 'K');
                italianDict.Add(76, 'L');
                italianDict.Add(77, 'M');
                italianDict.Add(78, 'N');
                italianDict.Add(79, 'O');
                italianDict.Add(80, 'P');
                italianDict.Add(81, 'Q');
                italianDict.Add(82, 'R');
                italianDict.Add(83, 'S');
                italianDict.Add(84, 'T');
                italianDict.Add(85, 'U');
                italianDict.Add(86, 'V');
                italianDict.Add(87, 'W');
                italianDict.Add(88, 'X');
                italianDict.Add(89, 'Y');
                italianDict.Add(90, 'Z');
                italianDict.Add(232, '[');
                italianDict.Add(249, '\\');
                italianDict.Add(43, ']');
                italianDict.Add(38, '^');
                italianDict.Add(63, '_');
                italianDict.Add(92, '`');
                italianDict.Add(97, 'a');
                italianDict.Add(98, 'b');
                italianDict.Add(99, 'c');
                italianDict.Add(100, 'd');
                italianDict.Add(101, 'e');
                italianDict.Add(102, 'f');
                italianDict.Add(103, 'g');
                italianDict.Add(104, 'h');
                italianDict.Add(105, 'i');
                italianDict.Add(106, 'j');
                italianDict.Add(107, 'k');
                italianDict.Add(108, 'l');
                italianDict.Add(109, 'm');
                italianDict.Add(110, 'n');
                italianDict.Add(111, 'o');
                italianDict.Add(112, 'p');
                italianDict.Add(113, 'q');
                italianDict.Add(114, 'r');
                italianDict.Add(115, 's');
                italianDict.Add(116, 't');
                italianDict.Add(117, 'u');
                italianDict.Add(118, 'v');
                italianDict.Add(119, 'w');
                italianDict.Add(120, 'x');
                italianDict.Add(121, 'y');
                italianDict.Add(122, 'z');
                italianDict.Add(233, '{');
                italianDict.Add(167, '|');
                italianDict.Add(42, '}');
                italianDict.Add(124, '~');
            }
            return italianDict;
        }

        /// <summary>
        /// Spanish table, cached the same way: like the Italian one, letters, digits and space are
        /// unchanged and only punctuation keys are remapped, e.g. key 209 gives ':' and key 241
        /// gives ';'.
        /// </summary>
        private static Dictionary<int, char> GetSpanishDictionary()
        {
            if (spanishDict == null)
            {
                spanishDict = new Dictionary<int, char>();
                spanishDict.Add(32, ' ');
                spanishDict.Add(33, '!');
                spanishDict.Add(168, '\"');
                spanishDict.Add(183, '#');
                spanishDict.Add(36, '$');
                spanishDict.Add(37, '%');
                spanishDict.Add(47, '&');
                spanishDict.Add(180, '\'');
                spanishDict.Add(41, '(');
                spanishDict.Add(61, ')');
                spanishDict.Add(40, '*');
                spanishDict.Add(191, '+');
                spanishDict.Add(44, ',');
                spanishDict.Add(39, '-');
                spanishDict.Add(46, '.');
                spanishDict.Add(45, '/');
                spanishDict.Add(48, '0');
                spanishDict.Add(49, '1');
                spanishDict.Add(50, '2');
                spanishDict.Add(51, '3');
                spanishDict.Add(52, '4');
                spanishDict.Add(53, '5');
                spanishDict.Add(54, '6');
                spanishDict.Add(55, '7');
                spanishDict.Add(56, '8');
                spanishDict.Add(57, '9');
                spanishDict.Add(209, ':');
                spanishDict.Add(241, ';');
                spanishDict.Add(59, '<');
                spanishDict.Add(161, '=');
                spanishDict.Add(58, '>');
                spanishDict.Add(95, '?');
                spanishDict.Add(34, '@');
                spanishDict.Add(65, 'A');
                spanishDict.Add(66, 'B');
                spanishDict.Add(67, 'C');
                spanishDict.Add(68, 'D');
                spanishDict.Add(69, 'E');
                spanishDict.Add(70, 'F');
                spanishDict.Add(71, 'G');
                spanishDict.Add(72, 'H');
                spanishDict.Add(73, 'I');
                spanishDict.Add(74, 'J');
                spanishDict.Add(75, 'K');
                spanishDict.Add(76, 'L');
                spanishDict.Add(77, 'M');
                spanishDict.Add(78, 'N');
                spanishDict.Add(79, 'O');
                spanishDict.Add(80, 'P');
                spanishDict.Add(81, 'Q');
                spanishDict.Add(82, 'R');
                spanishDict.Add(83, 'S');
                spanishDict.Add(84, 'T');
                spanishDict.Add(85, 'U');
                spanishDict.Add(86, 'V');
                spanishDict.Add(87, 'W');
                spanishDict.Add(88, 'X');
                spanishDict.Add(89, 'Y');
                spanishDict.Add(90, 'Z');
                spanishDict.Add(715, '[');
                spanishDict.Add(231, '\\');
                spanishDict.Add(43, ']');
                spanishDict.Add(38, '^');
                spanishDict.Add(63, '_');
                spanishDict.Add(186, '`');
                spanishDict.Add(97, 'a');
                spanishDict.Add(98, 'b');
                spanishDict.Add(99, 'c');
                spanishDict.Add(100, 'd');
                spanishDict.Add(101, 'e');
                spanishDict.Add(102, 'f');
                spanishDict.Add(103, 'g');
                spanishDict.Add(104, 'h');
                spanishDict.Add(105, 'i');
                spanishDict.Add(106, 'j');
                spanishDict.Add(107, 'k');
                spanishDict.Add(108, 'l');
                spanishDict.Add(109, 'm');
                spanishDict.Add(110, 'n');
                spanishDict.Add(111, 'o');
                spanishDict.Add(112, 'p');
                spanishDict.Add(113, 'q');
                spanishDict.Add(114, 'r');
                spanishDict.Add(115, 's');
                spanishDict.Add(116, 't');
                spanishDict.Add(117, 'u');
                spanishDict.Add(118, 'v');
                spanishDict.Add(119, 'w');
                spanishDict.Add(120, 'x');
                spanishDict.Add(121, 'y');
                spanishDict.Add(122, 'z');
                spanishDict.Add(710, '{');
                spanishDict.Add(199, '|');
                spanishDict.Add(42, '}');
                spanishDict.Add(170, '~');
            }
            return spanishDict;
        }

        /// <summary>
        /// Splits on ',' and reads each token by its two-character prefix, upper or lower case.
        /// Other tokens are ignored, and a repeated prefix overwrites the earlier value. Tokens are
        /// not trimmed, so in "s:1, p:2" the part number goes unread because its token starts with
        /// a space. Layout conversion happens before this call, so the separators must already be
        /// ',' here.
        /// </summary>
        private static ScannedData SetDataFromString(string qrCode)
        {
            ScannedData ret = new ScannedData();
            ret.RawConverted = qrCode;

            string[] qrList = qrCode.Split(',');
            foreach (string value in qrList)
            {
                if (value.StartsWith("s:", StringComparison.Ordinal) || value.StartsWith("S:", StringComparison.Ordinal))
                {
                    // Substring(2) keeps everything after the prefix, including any further ':'
                    // characters; "s:" alone yields an empty serial, which ParseSerialString
                    // counts as a failed scan.
                    ret.PcuSerialNumber = value.Substring(2);
                }
                else if (value.StartsWith("p:", StringComparison.Ordinal) || value.StartsWith("P:", StringComparison.Ordinal))
                {
                    // A spaced four-digit revision is rewritten into the -rNN form by
                    // ConvertPNNotation before it is stored.
                    ret.PartNumber = ConvertPNNotation(value.Substring(2));
                }
            }

            return ret;
        }

        /// <summary>
        /// Finds the first whitespace followed by four digits, drops everything from that
        /// whitespace on, and appends "-r" plus the first two of those digits. E.g. "540-00123
        /// 0204" matches " 0204" at index 9 and becomes "540-00123-r02". A string without such a
        /// run is returned unchanged.
        /// </summary>
        private static string ConvertPNNotation(string partNumber)
        {
            Regex pn_4d_rg = new Regex(@"\s\d{4}");
            Match pn_m = pn_4d_rg.Match(partNumber);
            if (pn_m.Success)
            {
                string pn_match = pn_m.Value;
                // Substring(1, 2) skips the whitespace and keeps two digits, so the last two of
                // the four are dropped along with any text after them.
                partNumber = partNumber.Substring(0, pn_m.Index) + "-r" + pn_match.Substring(1, 2);
            }
            return partNumber;
        }

        //
        // static utilities on bluetooth scanned input
        //
        static String qwertyStringFromStringUsingDict(string inputString, Dictionary<int, char> dict)
        {
            String output = string.Empty;
            string input = inputString;
            // Walks the string one UTF-16 code unit at a time. A char whose numeric code is a key
            // is replaced by the mapped char, and any other char is copied as is, so the output
            // always has the input's length. E.g. with the AZERTY table, "sM" becomes "s:" because
            // key 115 maps to 's' and key 77 to ':'.
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                int t = (int)c;
                if (dict.ContainsKey(t))
                {
                    output = output + dict[t];
                }
                else
                {
                    output = output + c;
                }
            }
            return output;
        }

        /// <summary>
        /// Each of the four wrappers below pairs the converter with one cached table.
        /// </summary>
        static String qwertyFromAzertyString(string azertyString)
        {
            return qwertyStringFromStringUsingDict(azertyString, GetAZERTYDictionary());
        }

        static String qwertyFromItalianQwertyString(string italianQwertyString)
        {
            return qwertyStringFromStringUsingDict(italianQwertyString, GetItalianDictionary());
        }

        static String qwertyFromSpanishString(String spanishString)
        {
            return qwertyStringFromStringUsingDict(spanishString, GetSpanishDictionary());
        }

        static String qwertyFromQwertzString(string qwertzString)
        {
            return qwertyStringFromStringUsingDict(qwertzString, GetQWERTZDictionary());
        }

        //
        // Validate with scan format list
        //
        static bool validateScanUsingRegexLists(string scanStr, out string envoySerial, out string pcuSerial, out string acbSerial, out string acmSerial, out string pvSerial, out string nsrSerial)
        {
            // Runs all six regex lists against the same string and returns true when any of them
            // yields a non-empty result. Every list is tried even after a hit, so one scan can
            // fill several serial fields at once.
            bool retVal = false;

            envoySerial = null;
            pcuSerial = null;
            acbSerial = null;
            acmSerial = null;
            pvSerial = null;

            // The lists are requested from the singleton on every call, so each layout attempt in
            // ParseSerialString asks again. What counts as a match is left to
            // Utility.matchForRegexList; only a null or empty return is treated as no match.
            envoySerial = Utility.matchForRegexList(AppVersionChecker.Instance.getEnvoyScanList(), scanStr);
            if(!string.IsNullOrEmpty(envoySerial))
            {
                retVal = true;
            }
            pcuSerial = Utility.matchForRegexList(AppVersionChecker.Instance.getPcuScanList(), scanStr);
            if (!string.IsNullOrEmpty(pcuSerial))
            {
                retVal = true;
            }
            acbSerial = Utility.matchForRegexList(AppVersionChecker.Instance.getAcbScanList(), scanStr);
            if (!string.IsNullOrEmpty(acbSerial))
            {
                retVal = true;
            }
            acmSerial = Utility.matchForRegexList(AppVersionChecker.Instance.getAcmScanList(), scanStr);
            if (!string.IsNullOrEmpty(acmSerial))
            {
                retVal = true;
            }
            pvSerial = Utility.matchForRegexList(AppVersionChecker.Instance.getPvScanList(), scanStr);
            if (!string.IsNullOrEmpty(pvSerial))
            {
                retVal = true;
            }
            nsrSerial = Utility.matchForRegexList(AppVersionChecker.Instance.getNsrScanList(), scanStr);
            if (!string.IsNullOrEmpty(nsrSerial))
            {
                retVal = true;
            }
            // With all six results empty, this returns false, which sends ParseSerialString on to
            // the next layout, or to failure after the Spanish one.
            return retVal;
        }

    }
}
