/*
 * Turns device SOAP responses about accessories and job accounting into model objects by reading
 * each response body through dynamic member access. Each async overload sends a command built by
 * HPSoapMessageBuilder through the device's SendSoapCommand, awaits the resulting request, and
 * then hands it to the same-named overload that takes a SoapRequest and reads its ResultMessage.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using System.Threading;
using Renvolia.Web.Soap;

namespace Renvolia.WES.HP.SoapManagement
{
    using static HPSoapMessageBuilder;

    public static partial class HPSoapMessageParser
    {

        /// <summary>
        /// Builds one Accessory for every Accessory node in the response, copying the identity
        /// fields as they stand, so the list has as many entries as there are nodes.
        /// </summary>
        public static List<Accessory> EnumerateAccessories(SoapRequest enumerateAccessoriesRequest)
	    {
		    dynamic enumerateAccessoriesResponse = enumerateAccessoriesRequest.ResultMessage.Body.EnumerateAccessoriesResponse;
		    dynamic EnumerateAccessoriesResult = enumerateAccessoriesResponse.EnumerateAccessoriesResult;
		    List<Accessory> accessories = new List<Accessory>();
		    foreach (dynamic node in EnumerateAccessoriesResult.Accessory)
		    {
			    var accessory = new Accessory { VendorId = node.vendorId, ProductId = node.productId, SerialNumber = node.serialNumber, Description = node.description, Manufacturer = node.manufacturer, IsOwned = node.isOwned };
			    string accessoryClassText = node.accessoryClass;
			    AccessoryClass accessoryClass;
			    // Class text that does not parse still yields an entry, marked Unsupported, rather
			    // than being dropped.
			    if (!HPSoapMessageBuilder.TryParse(accessoryClassText, out accessoryClass))
			    {
				    accessoryClass = AccessoryClass.Unsupported;
			    }
			    accessory.AccessoryClass = accessoryClass;
                
			    accessories.Add(accessory);
		    }
		    
		    return accessories;
	    }

     


        /// <summary>
        /// The builder call is passed as a lambda, so the message is created inside
        /// SendSoapCommand, which receives the cancellation token with it.
        /// </summary>
        public static async Task<JobAccountingServiceDefaults> JobAccountingGetServiceDefaults(HPDevice device, CancellationToken ct)
	    {
		    SoapRequest jobAccountingGetServiceDefaultsRequest = await device.SendSoapCommand(() => HPSoapMessageBuilder.JobAccountingGetServiceDefaults(), ct);
		    return JobAccountingGetServiceDefaults(jobAccountingGetServiceDefaultsRequest);
	    }
	

	    /// <summary>
	    /// Each level is set only when its text parses; otherwise that property keeps whatever
	    /// value a new JobAccountingServiceDefaults holds.
	    /// </summary>
	    public static JobAccountingServiceDefaults JobAccountingGetServiceDefaults(SoapRequest jobAccountingGetServiceDefaultsRequest)
	    {
		    SoapMessage response = jobAccountingGetServiceDefaultsRequest.ResultMessage;
		    dynamic body = response.Body.ServiceDefaults;
		    JobAccountingServiceDefaults serviceDefaults = new JobAccountingServiceDefaults();
		    JobAccountingLevel jobAccountingLevel;
		    if (HPSoapMessageBuilder.TryParse((string)body.JobAccountingLevel, out jobAccountingLevel))
		    {
			    serviceDefaults.Level = jobAccountingLevel;
		    }

		    JobAccountingDataIntegrityLevel jobAccountingDataIntegrityLevel; 
		    if (HPSoapMessageBuilder.TryParse((string)body.JobAccountingDataIntegrityLevel, out jobAccountingDataIntegrityLevel))
		    {
			    serviceDefaults.DataIntegrityLevel = jobAccountingDataIntegrityLevel;
		    }

		    return serviceDefaults;
	    }


	    /// <summary>
	    /// Follows the same send-then-parse order as JobAccountingGetServiceDefaults.
	    /// </summary>
	    public static async Task<List<JobAccountingSubscription>> JobAccountingSubscriptionList(HPDevice device, CancellationToken ct)
	    {
		    SoapRequest jobAccountingSubscriptionListRequest = await device.SendSoapCommand(() => HPSoapMessageBuilder.JobAccountingSubscriptionList(), ct);
		    return JobAccountingSubscriptionList(jobAccountingSubscriptionListRequest);
	    }
    }
}
