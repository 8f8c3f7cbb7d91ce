using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Selmevex.Core.Framework.Delegates;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Factory
{
    /// <summary>
    /// The toolkit's shared state for a run: the CAD document that imports open, the data
    /// connector model the commands read through, and the preprocessor variables.
    /// </summary>
    public class CoreToolkitFactory
    {
        public static CoreToolkitFactory Instance { get; } = new CoreToolkitFactory();

        private readonly Dictionary<string, string> preprocessorVariables = new Dictionary<string, string>();
        private ICadDocument cadDocument;

        public AttributeDataConnectorModel DataConnectorModel { get; set; }

        /// <summary>
        /// Null until an import opens the CAD document.
        /// </summary>
        public object GetCadDocument()
        {
            return cadDocument;
        }

        internal ICadDocument OpenCadDocument()
        {
            return cadDocument ?? (cadDocument = new TextCadDocument());
        }

        public void SetPreprocessorVariable(string name, string value)
        {
            preprocessorVariables[name] = value;
        }

        /// <summary>
        /// Replaces each $(name) by its variable's value; an unknown name stays as it is.
        /// </summary>
        internal string ExpandPreprocessorVariables(string text)
        {
            return Regex.Replace(text, @"\$\((\w+)\)", match => preprocessorVariables.TryGetValue(match.Groups[1].Value, out string value) ? value : match.Value);
        }
    }
}

namespace Selmevex.Core.Framework.Delegates
{
    /// <summary>
    /// The delegates through which commands reach the recipe, the CAD product and its values.
    /// </summary>
    public class AttributeDataConnectorModel
    {
        public AttributeDataConnectorModel(Func<IScriptDocument> recipe, Func<ICadProduct> product, Func<string, string, string> offlineValue)
        {
            Recipe = recipe;
            Product = product;
            OfflineValue = offlineValue;
        }

        public Func<IScriptDocument> Recipe { get; }
        public Func<ICadProduct> Product { get; }

        /// <summary>
        /// The value of an object's attribute, by object and attribute name.
        /// </summary>
        public Func<string, string, string> OfflineValue { get; }
    }
}

namespace Selmevex.Core.Framework.Relay
{
    /// <summary>
    /// Asks the user for input during a run.
    /// </summary>
    public interface IUserInputService
    {
    }
}

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// A document of the CAD system.
    /// </summary>
    public interface ICadDocument
    {
        ICadProduct GetProduct();
        void Import(string fileName);
    }

    public interface ICadProduct
    {
        string GetOfflineValue(string objectName, string attributeName);
    }
}
