/*
 * Constants for building and locating SOAP parts: the namespace names, the text that opens and
 * closes an envelope body, and XPath steps for Envelope, Body and Fault.
 */
namespace Aras.IOM
{
	internal class Soap
	{
		internal const string SoapEnvUri = "http://schemas.xmlsoap.org/soap/envelope/";
		internal const string I18NNamespaceName = "i18n";
		internal const string I18NNamespaceUri = "http://www.vendor.example/I18N";
		internal const string SoapNamespace = "SOAP-ENV";

		internal const string EnvelopeBodyStart = "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:i18n=\"http://www.vendor.example/I18N\"><SOAP-ENV:Body>";
		internal const string EnvelopeBodyEnd = "</SOAP-ENV:Body></SOAP-ENV:Envelope>";

		/// <summary>
		/// Elements are matched by local name and accepted either in the SOAP envelope namespace or
		/// with no namespace, so unqualified replies are found too; EnvelopeBodyFaultXPath chains
		/// all three steps.
		/// </summary>
		private const string SoapNamespaceCheck = "namespace-uri()='" + SoapEnvUri + "' or namespace-uri()=''";
		internal const string EnvelopeXPath = "*[local-name()='Envelope' and (" + SoapNamespaceCheck + ")]";
		internal const string BodyXPath = "*[local-name()='Body' and (" + SoapNamespaceCheck + ")]";
		internal const string FaultXPath = "*[local-name()='Fault' and (" + SoapNamespaceCheck + ")]";
		internal const string EnvelopeBodyXPath = EnvelopeXPath + "/" + BodyXPath;
		internal const string EnvelopeBodyFaultXPath = EnvelopeXPath + "/" + BodyXPath + "/" + FaultXPath;
	}
}
