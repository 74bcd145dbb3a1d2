/*
 * Turns SOAP replies from an HP device into the builder's UI profile, UI attribute and
 * authentication agent record types. Each async overload asks the device to send a command made by
 * HPSoapMessageBuilder, awaits the returned SoapRequest and hands it to the overload that takes a
 * request. That overload reads the dynamic ResultMessage.Method tree.
 */
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using String = System.String;
using Renvolia.Web.Soap;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Renvolia.SpoolEditing;
using Renvolia.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.WES.HP.SoapManagement
{
	/// <summary>
	/// HP protocol parser
	/// </summary>
	public static partial class HPSoapMessageParser
	{

        /// <summary>
        /// Getting the Soap 'UIProfile' page
        /// </summary>
        public static HPSoapMessageBuilder.UIProfile GetUIProfile(SoapRequest getUiProfileRequest)
        {
            // The fields are read dynamically, so the explicit casts below convert at runtime, and
            // a null or mistyped field fails here instead of at compile time.
            var uiProfileDictionary = getUiProfileRequest.ResultMessage.Method.GetUIProfileResult;
            return new HPSoapMessageBuilder.UIProfile
	        {
	            ButtonIconWidth = (int)uiProfileDictionary.buttonIconWidth,
	            ButtonIconHeight = (int)uiProfileDictionary.buttonIconHeight,
	            IsColor = (bool)uiProfileDictionary.isColor,
	            LookAndFeel = (string)uiProfileDictionary.lookAndFeel
	        };
        }

        /// <summary>
        /// Getting the Soap 'UIAttributes' page
        /// </summary>
        public static async Task<HPSoapMessageBuilder.UiAttributes> GetUIAttributes(HPDevice device, CancellationToken ct)
        {
	        // The command is passed as a factory delegate, not as a finished message.
	        var commandResult = await device.SendSoapCommand(() => HPSoapMessageBuilder.GetUIAttributes(), ct);
	        return GetUIAttributes(commandResult);
        }

        /// <summary>
        /// Getting the Soap 'UIAttributes' page
        /// </summary>
        public static HPSoapMessageBuilder.UiAttributes GetUIAttributes(SoapRequest getUiAttributesRequest)
    {
        var uiAttributesDictionary = new HPSoapMessageBuilder.UiAttributes
        {
            KeyValuePairs = new Dictionary<String, String>()
        };

        // If the reply has no KeyValuePair list, the result is an empty dictionary. A repeated Key
        // makes Dictionary.Add throw ArgumentException.
        dynamic uiAttributes = getUiAttributesRequest.ResultMessage.Method.GetUIAttributesResult.KeyValuePair;
        if (uiAttributes != null)
            foreach (dynamic uiAttribute in uiAttributes)
                uiAttributesDictionary.KeyValuePairs.Add(uiAttribute.Key, uiAttribute.valueString);

        return uiAttributesDictionary;
    }

        /// <summary>
        /// Getting the Soap 'AuthenticationAgentRecords' page
        /// </summary>
        public static async Task<List<HPSoapMessageBuilder.AuthenticationAgentRecord>> GetAuthenticationAgentRecords(HPDevice device, CancellationToken ct)
        {
	        // This follows the same send-then-parse pattern as GetUIAttributes, passing the
	        // awaited request to the overload that takes a SoapRequest.
	        var commandResult = await device.SendSoapCommand(() => HPSoapMessageBuilder.GetAuthenticationAgentRecords(), ct);
	        return GetAuthenticationAgentRecords(commandResult);
        }
	}
}
