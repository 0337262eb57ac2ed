using System.Xml.Linq;


namespace CALLAREL.CFEModel.Interfaces
{
    /// <summary>
    /// Defines methods for generating and loading objects from Xml.
    /// </summary>
    public interface IXmlObject
    {
        /// <summary>
        /// Exports the model data as Xml
        /// </summary>
        /// <returns></returns>
        XElement GetXml();

        /// <summary>
        /// Imports model data from Xml
        /// </summary>
        /// <param name="xml"></param>
        void LoadXml(XElement xml);

        /// <summary>
        /// Imports model data from Xml
        /// </summary>
        /// <param name="xml">Snippet of xml that corresponds to a model to be loaded</param>
        void LoadXml(string xml);
    }
}
