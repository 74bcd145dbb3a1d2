/*
 * Turns SOAP responses from an HP device into typed lists of job-accounting subscriptions and
 * permissions. Both parsers read the request's ResultMessage through dynamic member access, so a
 * missing element fails only at runtime. The async GetPermissions sends the request through the
 * device and hands the finished request to the synchronous overload.
 */
using System;
using System.Collections.Generic;
using Renvolia.Web.Soap;

namespace Renvolia.WES.HP.SoapManagement
{
	using System.Globalization;
	using System.Threading;
	using System.Threading.Tasks;

	public static partial class HPSoapMessageParser
	{
		/// <summary>
		/// Builds one entry per Subscription element from its identifier, its callback address and
		/// its raw expiry text. Delivery mode and parsed expiry are set only when parsing succeeds
		/// and otherwise keep their defaults.
		/// </summary>
		public static List<HPSoapMessageBuilder.JobAccountingSubscription> JobAccountingSubscriptionList(SoapRequest jobAccountingSubscriptionListRequest)
		{
			SoapMessage message = jobAccountingSubscriptionListRequest.ResultMessage;
			dynamic jobAccountingSubscriptionListResult = message.Body.Subscriptions;
			var jobAccountingSubscriptions = new List<HPSoapMessageBuilder.JobAccountingSubscription>();
			foreach (var jobAccountingSubscription in jobAccountingSubscriptionListResult.Subscription)
			{
				dynamic subscribe = jobAccountingSubscription.Subscribe;
				string to = subscribe.EndTo.Address;
				// The Uri constructor throws on a malformed or relative address, which ends the
				// parse for the whole list.
				Uri uri = new Uri(to);
				dynamic delivery = subscribe.Delivery;
				string deliveryMode = delivery._Mode;
				dynamic subscribeResponse = jobAccountingSubscription.SubscribeResponse;
				string expires = subscribeResponse.Expires;
				var toBeAdded = new HPSoapMessageBuilder.JobAccountingSubscription {Identifier = jobAccountingSubscription.Identifier, Callback = uri, ExpiresString = expires};
				HPSoapMessageBuilder.WseDeliveryMode mode;
				if (HPSoapMessageBuilder.WseDeliveryMode.TryParse(deliveryMode, out mode))
				{
					toBeAdded.DeliveryMode = mode;
				}
				DateTime parsedExpires;
				// The expiry is read as an ISO 8601 duration and turned into a DateTime.
				// ExpiresString keeps the original text either way.
				if (HPHelper.TryParseISO8601Duration(expires, out parsedExpires))
				{
					toBeAdded.Expires = parsedExpires;
				}
				jobAccountingSubscriptions.Add(toBeAdded);
			}
			return jobAccountingSubscriptions;
		}

	    public static async Task<List<HPSoapMessageBuilder.Permission>> GetPermissions(HPDevice device, string cultureInfoName, CancellationToken ct)
	    {
	        // The message is built inside a lambda, so it is created whenever SendSoapCommand
	        // invokes it. An unknown culture name makes GetCultureInfo throw at that point.
	        var permissionsRequest = await device.SendSoapCommand(() => HPSoapMessageBuilder.GetPermissions(CultureInfo.GetCultureInfo(cultureInfoName)), ct);
	        return GetPermissions(permissionsRequest);
	    }

        public static List<HPSoapMessageBuilder.Permission> GetPermissions(SoapRequest getPermissionsRequest)
        {
            List<HPSoapMessageBuilder.Permission> permissions = new List<HPSoapMessageBuilder.Permission>();
            SoapMessage message = getPermissionsRequest.ResultMessage;

            if (message == null)
                throw new InvalidOperationException("cannot parse permissions, no soapMessage in getPermissionRequest...");

            // Permissions are read from the Method element, while subscriptions are read from
            // Body.
            dynamic permissionResult = message.Method.GetPermissionsResult;

            foreach (var permission in permissionResult.Permission)
            {
                var toAdd = new HPSoapMessageBuilder.Permission();
                string permissionId = permission.id;
                // Each permission carries exactly one localized name, and its code attribute
                // supplies the culture for that name.
                string lang = permission.localizedName.code;

                toAdd.Id = permissionId;
                toAdd.Name = permission.name;
                toAdd.NameLocalized = new HPSoapMessageBuilder.LocalizedProperty
                {
                    Values = new List<HPSoapMessageBuilder.LocalizedString>
                    {
                        new HPSoapMessageBuilder.LocalizedString
                        {
                            // A code that the runtime does not recognise makes GetCultureInfo
                            // throw, which aborts the whole list.
                            Code = CultureInfo.GetCultureInfo(lang),
                            Value = permission.localizedName.value
                        }
                    }
                };
                permissions.Add(toAdd);
            }
            return permissions;
        }
	}

}
