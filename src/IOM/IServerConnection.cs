/*
 * Declares the operations a server connection provides: running a named action from an input XML
 * document into an output one, debug logging, user and database lookup, a keyed cache, operating
 * parameters with a caller-supplied default, and the user-validation XML result.
 */
using System.Xml;

namespace Aras.IOM
{
    public interface IServerConnection
    {
        void CallAction(string actionName, XmlDocument inDOM, XmlDocument outDOM);
        void DebugLog(string reason, object msg);
        bool DebugLogP();
        string GetUserId();
        string GetDatabaseName();
        object GetFromCache(string key);
        object GetOperatingParameter(string name, object defaultvalue);
        object GetSrvContext();
        void InsertIntoCache(string key, object value, string path);
        string GetValidateUserXmlResult();
    }
}
