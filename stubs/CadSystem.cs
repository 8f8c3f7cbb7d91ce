// Stand-in for the CAD system, a host program that can't be had here. Its files are text files of
// Object.Attribute=Value lines; importing one reads its values into the document's product.
using System;
using System.Collections.Generic;
using System.IO;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    internal class TextCadDocument : ICadDocument, ICadProduct
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ICadProduct GetProduct()
        {
            return this;
        }

        public void Import(string fileName)
        {
            foreach (string line in File.ReadAllLines(fileName))
            {
                int dot = line.IndexOf('.');
                int equals = line.IndexOf('=');
                if (line.Trim().Length == 0)
                    continue;
                if (dot < 1 || equals < dot)
                    throw new FormatException("Not an Object.Attribute=Value line: " + line);
                values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public string GetOfflineValue(string objectName, string attributeName)
        {
            return values.TryGetValue(objectName + "." + attributeName, out string value) ? value : null;
        }
    }
}
