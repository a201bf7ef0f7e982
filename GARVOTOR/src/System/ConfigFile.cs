/*
 * Keeps settings as category/key/value rows in a DataTable and reads and writes them as XML. Save
 * writes a root element named after the device, with type and version attributes and one setting
 * element per row. LoadFromFile reads such a file through DataSet.ReadXml and replaces the table.
 * Values are stored as objects and converted on lookup to the type of the caller's default, which
 * is returned when no row converts.
 */
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace System
{
    public sealed class ConfigFile
    {
        DataTable setting;

        public string xmlDevice { get; private set; }
        public string xmlType { get; private set; }
        public float xmlVersion { get; private set; }

        public ConfigFile()
        {
            setting = new DataTable { TableName = "setting" };
            setting.Columns.Add("category", typeof (string));
            setting.Columns.Add("key", typeof (string));
            setting.Columns.Add("value", typeof (string));
        }

        /// <summary>
        /// Needs at least two tables. The first gives the device name from its table name, and type
        /// and version from the second and third columns of its first row; the second becomes the
        /// settings table. Missing files, fewer tables or read errors return false, with exceptions
        /// logged to the console.
        /// </summary>
        public bool LoadFromFile(string fileName)
        {
            bool retvalue = false;

            xmlType = "";
            xmlVersion = 0f;
            if(File.Exists(fileName))
            {
                DataSet ds = new DataSet();

                try
                {
                    ds.ReadXml(fileName);
                    if(ds.Tables.Count >= 2)
                    {
                        DataRow row = ds.Tables[0].Rows[0];
                        xmlDevice = ds.Tables[0].TableName;
                        if (row.ItemArray.Length >= 3)
                        {
                            if (row[1] is string)
                                xmlType = (string)row[1];
                            float version;
                            if (row[2] is string && Single.TryParse((string)row[2], out version))
                                xmlVersion = version;
                        }
                        setting = ds.Tables[1];
                        retvalue = true;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            return retvalue;
        }

        public void Save(string fileName, string deviceName, double version)
        {
            List<XElement> elements = new List<XElement>();

            foreach (DataRow row in setting.Rows)
            {
                XAttribute category = new XAttribute("category", row[0].ToString());
                XAttribute key = new XAttribute("key", row[1].ToString());
                XAttribute val = new XAttribute("value", row[2]);
                elements.Add(new XElement("setting", category, key, val));
            }

            // Version is written with one decimal, so 2 becomes "2.0".
            XElement xml = new XElement(deviceName, new XAttribute("type", "settings"), new XAttribute("version", version.ToString("0.0")), elements.ToArray());
            xml.Save(fileName);
        }

        /// <summary>
        /// With overwriteExisting the first matching row is updated and the method returns.
        /// Otherwise, or when nothing matches, a new row is appended, which can create duplicates.
        /// </summary>
        public void Add(string category, string key, Object value, bool overwriteExisting = true)
        {
            if (overwriteExisting)
            {
                foreach (DataRow row in from DataRow row in setting.Rows where (string)row[0] == category && (string)row[1] == key select row)
                {
                    row[2] = value;
                    return;
                }
            }
            setting.Rows.Add(new Object[] {category, key, value});
        }

        /// <summary>
        /// Rows are scanned in order. A matching value that Convert.ChangeType cannot turn into the
        /// default's type is skipped and the scan continues, so a later duplicate can still supply
        /// it. Example: "42" with default 0 yields 42, while "abc" yields the default. The default
        /// must not be null, as its type drives the conversion.
        /// </summary>
        object FindValue(string category, string key, Object defaultValue)
        {
            object retval;

            foreach (DataRow row in setting.Rows)
            {
                if ((string)row[0] == category && (string)row[1] == key)
                {
                    try
                    {
                        retval = Convert.ChangeType(row[2], defaultValue.GetType());
                    }
                    catch
                    {
                        retval = null;
                    }
                    if(retval != null)
                        return retval;
                }
            }
            return defaultValue;
        }

        public string GetValue(string category, string key, string defaultValue)
        {
            return (string)FindValue(category, key, defaultValue);
        }
        
        public bool GetValue(string category, string key, bool defaultValue)
        {
            return (bool)FindValue(category, key, defaultValue);
        }
        
        public int GetValue(string category, string key, int defaultValue)
        {
            return (int)FindValue(category, key, defaultValue);
        }
        
        public float GetValue(string category, string key, float defaultValue)
        {
            return (float)FindValue(category, key, defaultValue);
        }
        
        public double GetValue(string category, string key, double defaultValue)
        {
            return (double)FindValue(category, key, defaultValue);
        }
    }
}
