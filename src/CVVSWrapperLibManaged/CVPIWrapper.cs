/*
 * Reads settings from environment variables, either as a string or parsed as an int, a bool or a
 * trimmed list. Each typed overload reads through the string overload with an empty default, so an
 * unset or empty variable fails the parse and returns false, and the ref argument keeps its value.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace CVVSWrapperLibManaged
{
    /// <summary>
    /// Reader of the product's additional settings. A setting is the environment variable of the same name;
    /// a missing or unparsable one leaves the caller's default.
    /// </summary>
    public class CVPIWrapper
    {
        public string getRegistryValue(string key, string defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(key);
            return String.IsNullOrEmpty(value) ? defaultValue : value;
        }

        public bool getRegistryValue(string key, ref int value)
        {
            return getRegistryValue(key, ref value, int.MinValue, int.MaxValue);
        }

        public bool getRegistryValue(string key, ref int value, int min, int max)
        {
            int parsed;
            // Out-of-range values are rejected rather than clamped: with min 1 and max 10, "15"
            // returns false.
            if (!int.TryParse(getRegistryValue(key, ""), out parsed) || parsed < min || parsed > max)
                return false;
            value = parsed;
            return true;
        }

        public bool getRegistryValue(string key, ref bool value)
        {
            string text = getRegistryValue(key, "");
            int number;
            bool parsed;
            // Integers are tried first, so "0" gives false and any other integer gives true; after
            // that, "true" or "false" parse in any letter case.
            if (int.TryParse(text, out number))
                value = number != 0;
            else if (bool.TryParse(text, out parsed))
                value = parsed;
            else
                return false;
            return true;
        }

        public bool getRegistryValue(string key, char[] delimiters, ref List<string> values)
        {
            string text = getRegistryValue(key, "");
            if (String.IsNullOrEmpty(text))
                return false;
            // RemoveEmptyEntries runs before Trim, so "a, ,b" still yields an empty middle entry.
            values = text.Split(delimiters, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToList();
            return true;
        }
    }
}
