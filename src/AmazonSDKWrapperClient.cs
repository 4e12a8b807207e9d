using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using CVVSWrapperLibManaged;
using System.Net;
using Amazon.Runtime;

namespace AmazonSDKWrapper
{
    /// <summary>
    /// Wraps EC2 calls over one client per region. Methods taking a region use
    /// GetEC2Client(region); all others use the single client chosen by SetServiceURL. Those act in
    /// whichever region was selected last and throw NullReferenceException if none was selected.
    /// </summary>
    public class AmazonSDKWrapperClient
    {
        EvDebugWrapper m_logger = null;

        /// <summary>
        /// With null, connect() and getApplicableRegionEndPoints build clients without explicit
        /// credentials, and the SDK resolves them itself.
        /// </summary>
        AWSCredentials m_credentials = null;
        string m_proxyHost = null;

        /// <summary>
        /// Proxy server credentials
        /// </summary>
        string m_proxyUserName = null;
        string m_proxyPassword = null;
        int m_proxyPort = 0;

        // The Client which will be used in all the operations...
        IAmazonEC2 ec2Client = null;

        /// <summary>
        /// Keyed by RegionEndpoint.SystemName and filled only by connect().
        /// </summary>
        Dictionary<string, IAmazonEC2> ec2Clients = new Dictionary<string, IAmazonEC2>();

        /// <summary>
        /// Set only when GetConsoleOutput or ParseConsoleOutput swallow an exception. It is never
        /// cleared, so it can still hold a message from an earlier call.
        /// </summary>
        public string m_lastErrorString { get; private set; }

        List<RegionEndpoint> m_allRegionEndPoints;

        /// <summary>
        /// Set the maximum number of Ec2 retries to 10. The default value in
        /// Amazon dotnet SDK is 4, which is known to cause sporadic failures, 
        /// specially during batch processing (export-all etc.)
        /// </summary>
        private const string AMAZON_EC2_MAX_RETRY_COUNT_REG_KEY = "nAmazonEC2MaxRetryCount";
        /// <summary>
        /// Used when the registry provides no value for the key above.
        /// </summary>
        private const int AMAZON_EC2_MAX_RETRY_COUNT_DEFAULT = 10;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="credentials">AWS Credentials (AccessKey and SecretKey combo)</param>
        /// <param name="allRegionEndPoints">List of RegionEndpoint </param>
        public AmazonSDKWrapperClient(AWSCredentials credentials, List<RegionEndpoint> allRegionEndPoints, EvDebugWrapper logger)
        {
            m_allRegionEndPoints = allRegionEndPoints;
            m_credentials = credentials;
            m_logger = logger;
        }

        /// <summary>
        /// Optionally, set the proxy server info. Should be called before calling connect
        /// 
        /// <param name="proxyHost"></param>
        /// <param name="proxyPort"></param>
        /// <param name="proxyUserName"></param>
        /// <param name="proxyPassword"></param>
        public void setProxy(string proxyHost, int proxyPort, string proxyUserName, string proxyPassword)
        {
            m_proxyHost = proxyHost;
            m_proxyPort = proxyPort;
            m_proxyUserName = proxyUserName;
            m_proxyPassword = proxyPassword;
        }


        /// <summary>
        /// Connect to the Amazon EC2 Service
        /// </summary>
        /// <returns></returns>
        public bool connect()
        {
            string functionTag = "AmazonSDKWrapperClient::connect";

            // Starts at 10, and getRegistryValue may replace it with a value between -1 and
            // int.MaxValue. A negative result leaves the SDK's own retry count in place, and 0
            // turns retries off.
            int retryCount = AMAZON_EC2_MAX_RETRY_COUNT_DEFAULT;
            CVPIWrapper cvpiWrapper = new CVPIWrapper();
            cvpiWrapper.getRegistryValue(AMAZON_EC2_MAX_RETRY_COUNT_REG_KEY, ref retryCount, -1, int.MaxValue);
            if (retryCount >= 0)
            {
                m_logger.Debug(functionTag, "Setting EC2 maximum retries to: {0}", retryCount.ToString());
            }

            // Proxy and retry settings are read here, so setProxy must run before connect(). Every
            // region gets the same settings.
            foreach (RegionEndpoint region in m_allRegionEndPoints)
            {
                AmazonEC2Config config = new AmazonEC2Config();
                config.RegionEndpoint = region;
                if (!String.IsNullOrEmpty(m_proxyHost))
                {
                    config.ProxyHost = m_proxyHost;
                    // Proxy credentials are sent only when both user name and password are
                    // non-empty.
                    if (!String.IsNullOrEmpty(m_proxyUserName) && !String.IsNullOrEmpty(m_proxyPassword))
                        config.ProxyCredentials = new NetworkCredential(m_proxyUserName, m_proxyPassword);
                    // 0 means "no port given" and keeps the SDK's proxy port.
                    if (m_proxyPort != 0)
                        config.ProxyPort = m_proxyPort;
                }

                if (retryCount >= 0) { config.MaxErrorRetry = retryCount; } // set only if retryCount is fetched successfully

                IAmazonEC2 client = null;
                if (m_credentials == null)
                {
                    client = new AmazonEC2Client(config);
                }
                else
                {
                    client = new AmazonEC2Client(m_credentials, config);
                }
                // GetRegionEndPoint in SetServiceURL and GetEC2Client must yield this same
                // SystemName form, or these clients are not found.
                ec2Clients[region.SystemName.ToString()] = client;
            }
            // Always true; construction failures throw.
            return true;
        }

        /// <summary>
        /// Static method
        /// Returns the list of RegionEndpoint as a list which are applicable to this credentials. 
        /// This is similar to the dot net EC2 describe-regions and it should be called first and then
        /// connect should be called separately.
        /// You can pass this info to the main constructor
        /// </summary>
        /// <param name="credentials"></param>
        /// <param name="proxyServer"></param>
        /// <param name="proxyUser"></param>
        /// <param name="proxyPassword"></param>
        /// <param name="proxyPort"></param>
        /// <param name="regionName">The connection name as specified in the CVA_Config.xml</param>
        /// <returns></returns>
        public static List<RegionEndpoint> getApplicableRegionEndPoints(AWSCredentials credentials,
            string proxyServer, string proxyUser, string proxyPassword, int proxyPort, string regionName)
        {
            // Builds a throwaway client in the region named by regionName only to call
            // DescribeRegions; that client is not kept. Regions the account reports but
            // GetRegionPointObject cannot map are dropped without notice, so the list can be
            // shorter than the service's answer.
            AmazonEC2Config config = new AmazonEC2Config();
            config.RegionEndpoint = AmazonConnection.GetRegionPointObject(regionName);
            if (!String.IsNullOrEmpty(proxyServer))
            {
                config.ProxyHost = proxyServer;
                if (!String.IsNullOrEmpty(proxyUser) && !String.IsNullOrEmpty(proxyPassword))
                    config.ProxyCredentials = new NetworkCredential(proxyUser, proxyPassword);
                if (proxyPort != 0)
                    config.ProxyPort = proxyPort;
            }

            // Same registry lookup and negative-means-default rule as in connect().
            int retryCount = AMAZON_EC2_MAX_RETRY_COUNT_DEFAULT;
            CVPIWrapper cvpiWrapper = new CVPIWrapper();
            cvpiWrapper.getRegistryValue(AMAZON_EC2_MAX_RETRY_COUNT_REG_KEY, ref retryCount, -1, int.MaxValue);
            if (retryCount >= 0)
            {
                config.MaxErrorRetry = retryCount;
            }
            

            IAmazonEC2 client = null;
            if (credentials == null)
            {
                client = new AmazonEC2Client(config);
            }
            else
            {
                client = new AmazonEC2Client(credentials, config);
            }

            var request = new DescribeRegionsRequest();
            var response = client.DescribeRegions(request);
            if (response == null)
            {
                string errMsg = "DescribeRegionsResponse is null";
                throw new NullReferenceException(errMsg);
            }

            List<RegionEndpoint> regionsList = new List<RegionEndpoint>();
            foreach (Region region in response.Regions)
            {
                // Each region is mapped separately, so one unknown name does not lose the others.
                try
                {
                    regionsList.Add(AmazonConnection.GetRegionPointObject(region.RegionName));
                }
                catch (Exception)
                {
                    
                }
            }

            return regionsList;
        }

        /// <summary>
        /// Mandatory to be called before any operations which requires the connection be established
        /// at least once. It internally sets the one of the active EC2 client depending on AWS Region
        /// and uses it for the subsequent EC2 API calls.
        /// </summary>
        /// <param name="regionName">The connection name as specified in the CVA_Config.xml</param>
        /// <returns>true if the endpoint is sucessfully set</returns>
        public bool SetServiceURL(string regionName)
        {
            // regionName may be rewritten by ref before the lookup.
            AmazonConnection.GetRegionEndPoint(ref regionName);
            // An unknown region returns false and keeps the previous client.
            if (!ec2Clients.ContainsKey(regionName))
                return false;

            // ec2Client is a single field for the whole object. Switching regions here redirects
            // every later call that uses it, including calls made on other threads.
            this.ec2Client = ec2Clients[regionName];
            return true;
        }

        public IAmazonEC2 GetEC2Client(string regionName)
        {
            AmazonConnection.GetRegionEndPoint(ref regionName);
            // Throws KeyNotFoundException for a region that connect() did not cover.
            return ec2Clients[regionName];
        }

        public IAmazonEC2 GetEC2Client()
        {
            // Null until SetServiceURL has succeeded.
            return ec2Client;
        }

        /// <summary>
        /// Returns regions
        /// </summary>
        /// <returns></returns>
        public DescribeRegionsResponse DescribeRegions()
        {
            var breq = new DescribeRegionsRequest();
            DescribeRegionsResponse response = this.ec2Client.DescribeRegions(breq);
            if (response == null)
                throw new NullReferenceException("DescribeRegionsResponse is null");
            return response;
        }

        /// <summary>
        /// Returns available zones in a perticular region
        /// </summary>
        /// <param name="state">Set to "available" by default, other values may be used.</param>
        public List<AvailabilityZone> DescribeAvailabilityZones(string region, string state = "available")
        {
            // An empty region is rejected because it selects both the client and the region-name
            // filter.
            if (string.IsNullOrEmpty(region))
                throw new ArgumentNullException("region");

            DescribeAvailabilityZonesRequest zreq = new DescribeAvailabilityZonesRequest();
            List<Filter> filters = new List<Filter>();
            // A null or empty state falls back to "available", so zones in other states come back
            // only when asked for explicitly.
            filters.Add(new Filter("state", new List<string>() { string.IsNullOrEmpty(state) ? "available" : state }));
            filters.Add(new Filter("region-name", new List<string>() { region }));
            zreq.Filters = filters;

            DescribeAvailabilityZonesResponse zresp = GetEC2Client(region).DescribeAvailabilityZones(zreq);
            if (zresp == null)
                throw new NullReferenceException("DescribeAvailabilityZonesResponse is null");

            return zresp.AvailabilityZones;
        }

        /// <summary>
        /// Returns the list of Zones for the given list of zones
        /// </summary>
        public List<AvailabilityZone> DescribeAvailabilityZones(List<AvailabilityZone> zoneList)
        {
            if (zoneList == null)
                throw new ArgumentNullException("zoneList", "zoneList is null");

            DescribeAvailabilityZonesRequest zreq = new DescribeAvailabilityZonesRequest();
            List<string> names = new List<string>();
            // Only the zone names are sent, and the lookup runs through the current client, so the
            // zones must belong to its region.
            foreach (AvailabilityZone zone in zoneList)
            {
                names.Add(zone.ZoneName);
            }

            zreq.ZoneNames = names;
            DescribeAvailabilityZonesResponse zresp = ec2Client.DescribeAvailabilityZones(zreq);
            if (zresp == null)
                throw new NullReferenceException("DescribeAvailabilityZonesResponse is null");
            return zresp.AvailabilityZones;
        }

        /// <summary>
        /// Returns image (AMI) details for a given single imageId and using the filters in the filtersDiction
        /// *** PUBLIC / PRIVATE / SHARED / OWNED are NOT specified individually
        /// </summary>
        /// <param name="imageId">The ID of the imageId for which you want to query information</param>
        /// <param name="ownersList">For each returned image, ownerId (user id) is returned which can be used to filter the query results for
        /// which you have the access, i.e. which you own, for which your organization has access.</param>
        /// <param name="executableBy">This is similar to ownersList, except for it's executableBy value is returned.
        /// For each returned image, executableBy is returned which can be used to filter the query results for
        /// which you have the access, i.e. which you own, for which your organization has access.
        /// You can check more about executableBy and owner here: http://docs.aws.amazon.com/AWSEC2/latest/CommandLineReference/ApiReference-cmd-DescribeImages.html
        /// </param>
        /// <param name="filtersDiction"> 
        /// Might return unused results when called with the convert-to-ami operation.
        /// You can get more details about the filters here: http://docs.aws.amazon.com/AWSEC2/latest/CommandLineReference/ApiReference-cmd-DescribeImages.html which are sent from CVPI code as shown below.
        /// Dictionary items should be kept lower case as in the link above, upper case is masked on the API end when passing the values.
        /// 
        /// e.g. filtersDiction["name"] = new List<string>() { repEntity.vmInfo.strSourceIdentifier };
        /// e.g. filtersDiction["is-public"] = new List<string>() { isPublic.ToString() };  //OR
        ///      filtersDiction["architecture"] = new List<string>() { OSinfoLib.BOSFlavor }; 
        ///      filtersDiction["virtualization-type"] = new List<string>() { CVPIHelpers.ConvertCVAVirtulizationTypeToAmazonString(OSinfoLib.VirtulizationType) };
        ///      
        /// Pass null if you want to retrieve everything and then once you do, pass non-null dictionary to filter
        /// </param>
        /// <returns></returns>
        public Image DescribeImage(string imageId, List<string> ownersList, string[] executableBy, Dictionary<string, List<string>> filtersDict, bool collectAmazonTemplates)
        {
            // Describes one image through DescribeImages. Zero matches return a new, empty Image
            // rather than null, so callers check its ImageId. Filters that exclude the image give
            // the same empty result, and more than one match throws.
            if (string.IsNullOrEmpty(imageId))
                throw new ArgumentNullException("imageId");

            List<Image> imagesList = DescribeImages(new List<string>() { imageId }, ownersList, executableBy, filtersDict, collectAmazonTemplates);
            if (imagesList == null)
                throw new NullReferenceException("Image list response is null");

            if (imagesList.Count == 0)
                return new Image();
            else if (imagesList.Count == 1)
                return imagesList[0];
            else
                throw new Exception("Image list response have more than one value");
        }

        /// <summary>
        /// Returns image (AMI) details for a given image IDs 
        /// PUBLIC / PRIVATE / SHARED / OWNED are NOT specified explicitly.
        /// </summary>
        /// <param name="imageIds"></param>
        /// <param name="ownersList">See ownersList in the single image call for more details.</param>
        /// <param name="executableBy">See executableBy in the single image call for more details.</param>
        /// <param name="filtersDict">Can be set to null to collect all the images, otherwise NO NEW values are possible unless "Client.RequestLimitExceeded" error is encountered</param>
        /// <returns></returns>
        public List<Image> DescribeImages(List<string> imageIds, List<string> ownersList, string[] executableBy, Dictionary<string, List<string>> filtersDict, bool collectAmazonTemplates)
        {
            List<Image> returnList = new List<Image>();

            DescribeImagesRequest dreq = new DescribeImagesRequest();
            // A null argument leaves that part of the request unset, widening the query instead of
            // failing.
            if (imageIds != null)
                dreq.ImageIds = imageIds;

            if (filtersDict != null)
            {
                List<Filter> filters = new List<Filter>();
                // Each dictionary entry becomes one filter. Values inside one entry are
                // alternatives, while separate entries must all match.
                foreach (KeyValuePair<string, List<string>> item in filtersDict)
                {
                    filters.Add(new Filter(item.Key, item.Value));
                }
                dreq.Filters = filters;
            }

            if (executableBy != null)
                dreq.ExecutableUsers = executableBy.ToList();

            // When collectAmazonTemplates is true, ownersList is ignored entirely and images are
            // not restricted by owner.
            if (!collectAmazonTemplates)
            {
                if (ownersList != null)
                    dreq.Owners = ownersList;
            }

            DescribeImagesResponse dres = ec2Client.DescribeImages(dreq);

            if (dres == null)
                throw new NullReferenceException("DescribeImagesResponse is null.");

            // A null Images list is treated as an error, while an empty list is a valid "no
            // match".
            if (dres.Images == null)
                throw new NullReferenceException("DescribeImagesResponse image list is null");

            returnList.AddRange(dres.Images);
            return returnList;
        }

        /// <summary>
        /// Retrieves the instances.
        /// 
        /// CAUTION: Use this if you are sure that you don't have the large number of instances in your 
        /// account otherwise you would create lot of strings at a time and will consume more memory.
        /// </summary>
        /// <returns></returns>
        public List<Reservation> DescribeInstances()
        {
            // Without filters this returns every reservation in the current region's response.
            // Each Reservation groups instances launched by one request.
            var dreq = new DescribeInstancesRequest();
            DescribeInstancesResponse dres = ec2Client.DescribeInstances(dreq);
            if (dres == null)
                throw new NullReferenceException("DescribeInstancesResponse is null");

            return dres.Reservations;
        }

        /// <summary>
        /// Decsribes the instances whose instance type are supplied here in the list
        /// </summary>
        /// <param name="InstanceTypes"></param>
        /// <returns></returns>
        public List<Reservation> DescribeInstances(string InstanceType)
        {
            if (string.IsNullOrEmpty(InstanceType))
                throw new ArgumentNullException("InstanceType", "InstanceType is null");

            // Wraps the single type in a list for the overload below.
            return DescribeInstances(new List<string>() { InstanceType });
        }

        /// <summary>
        /// Decsribes the instances whose instance type are supplied here in the list.
        /// </summary>
        /// <param name="InstanceTypes"></param>
        /// <returns></returns>
        public List<Reservation> DescribeInstances(List<string> InstanceTypes)
        {
            if (InstanceTypes == null)
                throw new ArgumentNullException("InstanceTypes", "InstanceTypes is null");

            var dreq = new DescribeInstancesRequest();
            List<Filter> filters = new List<Filter>();       // should build the filter

            List<string> types = new List<string>();
            // The types are copied into a new list, which becomes the values of one instance-type
            // filter; an instance matches any of them.
            foreach (string type in InstanceTypes)
            {
                types.Add(type);
            }

            filters.Add(new Filter("instance-type", types));
            dreq.Filters = filters;

            DescribeInstancesResponse dres = ec2Client.DescribeInstances(dreq);
            if (dres == null)
                throw new NullReferenceException("DescribeInstancesResponse response is null");

            return dres.Reservations;
        }

        /// <summary>
        /// Describes the status of the instance with the given instance id
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        public DescribeInstanceStatusResponse DescribeInstanceStatus(string instanceId)
        {
            // instanceId is not checked here, and the call goes through the current client.
            DescribeInstanceStatusRequest request = new DescribeInstanceStatusRequest();
            request.InstanceIds = new List<string>() { instanceId };

            DescribeInstanceStatusResponse response = ec2Client.DescribeInstanceStatus(request);
            if (response == null)
                throw new NullReferenceException("DescribeInstanceStatusResponse is null");

            return response;
        }

        /// <summary>
        /// Returns the instances data which match the given Id passed here in the list
        /// </summary>
        /// <param name="instanceIdsOrNames"></param>
        /// <returns></returns>
        public List<Reservation> DescribeInstances(string InstanceIdOrName, string region, bool isInstanceId = true)
        {
            // isInstanceId chooses between an exact id lookup and a match on the Name tag.
            if (string.IsNullOrEmpty(InstanceIdOrName))
                throw new ArgumentNullException("InstanceIdOrName", "InstanceIdOrName is null");

            if (string.IsNullOrEmpty(region))
                throw new ArgumentNullException("region", "region can't be null");

            return DescribeInstances(new List<string>() { InstanceIdOrName }, region, isInstanceId);
        }

        /// <summary>
        /// Returns the instances data which match the given Ids or Names passed here in the list
        /// </summary>
        /// <param name="instanceIdsOrNames"></param>
        /// <returns></returns>
        public List<Reservation> DescribeInstances(List<string> InstanceIdsOrNames, string region, bool isInstanceIds = true)
        {
            if (InstanceIdsOrNames == null)
                throw new ArgumentNullException("InstanceIdsOrNames", "InstanceIdsOrNames is null");

            if (string.IsNullOrEmpty(region))
                throw new ArgumentNullException("region", "region can't be null");

            var dreq = new DescribeInstancesRequest();
            // With ids, an unknown id makes the service fail the call. With names, an unmatched
            // name just yields fewer reservations.
            if (isInstanceIds)
                dreq.InstanceIds = InstanceIdsOrNames;
            else
            {
                List<Filter> filters = new List<Filter>();       // should build the filter
                List<string> namesList = new List<string>();
                foreach (string name in InstanceIdsOrNames)
                {
                    namesList.Add(name);
                }
                // Matches against the value of the tag whose key is "Name".
                filters.Add(new Filter("tag:Name", namesList));
                dreq.Filters = filters;
            }

            // Unlike the unfiltered overloads, this one uses the client of the given region, not
            // the current one.
            DescribeInstancesResponse dres = GetEC2Client(region).DescribeInstances(dreq);
            if (dres == null)
                throw new NullReferenceException("DescribeInstancesResponse response is null");

            return dres.Reservations;
        }

        /// <summary>
        /// Returns the instances which are available in the given zones, passed here in the list,
        /// for ex. create the list of AvailabilityZoneS for the region and pass it here
        /// It finds the instance whose AvailabilityZone matches
        /// </summary>
        /// <param name="zone"></param>
        /// <returns></returns>
        public List<Reservation> DescribeInstances(List<AvailabilityZone> zoneList)
        {
            if (zoneList == null)
                throw new ArgumentNullException("zoneList", "zonelist is null");

            var dreq = new DescribeInstancesRequest();
            List<Filter> filters = new List<Filter>();       // should build the filter

            List<string> filterZones = new List<string>();
            // Only zone names go into the filter, and an instance matches if it is in any of the
            // listed zones.
            foreach (AvailabilityZone zone in zoneList)
            {
                filterZones.Add(zone.ZoneName);
            }

            filters.Add(new Filter("availability-zone", filterZones));
            dreq.Filters = filters;

            DescribeInstancesResponse dres = ec2Client.DescribeInstances(dreq);
            if (dres == null)
                throw new NullReferenceException("DescribeInstancesResponse is null");

            return dres.Reservations;
        }

        /// <summary>
        /// Returns the instance/s which is available in the given zone, passed here
        /// It finds the instance whose AvailabilityZone matches
        /// </summary>
        /// <param name="zone"></param>
        /// <returns></returns>
        public List<Reservation> DescribeInstances(AvailabilityZone zone)
        {
            if (zone == null)
                throw new ArgumentNullException("zone", "zone is null/empty");

            // Single-zone form of the overload above.
            return DescribeInstances(new List<AvailabilityZone>() { zone });
        }

        public InstanceAttribute DescribeInstanceAttribute(string instanceId
            , string attributeName, string region)
        {
            if (string.IsNullOrEmpty(instanceId))
                throw new ArgumentNullException("instanceId", "InstanceId is null/empty");

            // attributeName is passed as given, and the service rejects an unknown name.
            DescribeInstanceAttributeRequest dreq = new DescribeInstanceAttributeRequest(instanceId, attributeName);

            DescribeInstanceAttributeResponse dresp = GetEC2Client(region).DescribeInstanceAttribute(dreq);
            if (dresp == null)
                throw new NullReferenceException("DescribeInstanceAttributeResponse is null");

            return dresp.InstanceAttribute;
        }

        /// <summary>
        /// Retrieves a list of all volumes for a given list of Zones.
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="status">Set to "" by default as no filter by default; else "available | in-use | creating | deleting | deleted | error"</param>
        public List<Volume> DescribeVolumes(List<AvailabilityZone> zoneList, string status = "")
        {
            if (zoneList == null)
                throw new ArgumentNullException("zoneList", "zoneList is null");

            // null status is an error, while "" means "no status filter".
            if (status == null)
                throw new ArgumentNullException("status", "status is null");

            DescribeVolumesRequest vreq = new DescribeVolumesRequest();
            List<Filter> filters = new List<Filter>();       // should build the filter

            List<string> filterZones = new List<string>();
            foreach (AvailabilityZone zone in zoneList)
            {
                filterZones.Add(zone.ZoneName);
            }

            if (status != "")
                filters.Add(new Filter("status", new List<string>() { status }));

            // A volume matches when it is in any listed zone and, if a status was given, also has
            // that status.
            filters.Add(new Filter("availability-zone", filterZones));
            vreq.Filters = filters;

            DescribeVolumesResponse vresp = ec2Client.DescribeVolumes(vreq);
            if (vresp == null)
                throw new NullReferenceException("DescribeVolumesResponse is null");

            return vresp.Volumes;
        }

        /// <summary>
        /// Retrieves the volumes which are available in the given zone, passed here
        /// It finds the volume/s whose AvailabilityZone matches
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="status">Set to "" by default as no filter by default; else "available | in-use | creating | deleting | deleted | error"</param>
        public List<Volume> DescribeVolumes(AvailabilityZone zone, string status = "")
        {
            if (zone == null)
                throw new ArgumentNullException("zone", "zone is null");

            // Single-zone form of the overload above.
            return DescribeVolumes(new List<AvailabilityZone>() { zone }, status);
        }

        /// <summary>
        /// Retrieves the volumes which are attached to a particular instance
        /// It finds the volume/s which are attached to a particular instance
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="status">Set to "" by default as no filter by default; else "available | in-use | creating | deleting | deleted | error"</param>
        public List<Volume> DescribeVolumes(string instanceId, string status = "")
        {
            if (string.IsNullOrEmpty(instanceId))
                throw new ArgumentNullException("instanceId", "instanceId is null / empty");

            if (status == null)
                throw new ArgumentNullException("status", "status cant be null");

            DescribeVolumesRequest vreq = new DescribeVolumesRequest();
            List<Filter> filters = new List<Filter>();       // should build the filter

            // Matches volumes attached to the instance, so detached volumes are never returned.
            filters.Add(new Filter("attachment.instance-id", new List<string>() { instanceId }));

            if (status != "")
                filters.Add(new Filter("status", new List<string>() { status }));

            vreq.Filters = filters;

            DescribeVolumesResponse vresp = ec2Client.DescribeVolumes(vreq);
            if (vresp == null)
                throw new NullReferenceException("DescribeVolumesResponse is null/empty");

            return vresp.Volumes;
        }

        /// <summary>
        /// Retrieves the volumes with the given volume Id
        /// It finds the volume/s which are attached to a particular instance
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="status">Set to "" by default as no filter by default; else "available | in-use | creating | deleting | deleted | error"</param>
        public List<Volume> DescribeVolumesWithVolId(string volId, string status = "")
        {
            if (string.IsNullOrEmpty(volId))
                throw new ArgumentNullException(volId, "volId is null / empty");

            if (status == null)
                throw new ArgumentNullException("volId", "volId can't be null");

            DescribeVolumesRequest vreq = new DescribeVolumesRequest();
            List<Filter> filters = new List<Filter>();       // should build the filter

            // Because a filter is used instead of VolumeIds, an unknown id yields an empty list
            // rather than an error.
            filters.Add(new Filter("volume-id", new List<string>() { volId }));

            if (status != "")
                filters.Add(new Filter("status", new List<string>() { status }));

            vreq.Filters = filters;

            DescribeVolumesResponse vresp = ec2Client.DescribeVolumes(vreq);
            if (vresp == null)
                throw new NullReferenceException("DescribeVolumesResponse is null");

            return vresp.Volumes;
        }

        /// <summary>
        /// Describes attributes of an EBS volume. You can specify only one attribute at a time. 
        /// Valid attribute values are: autoEnableIO | productCodes
        /// </summary>
        /// <param name="volumeId">The ID of the volume for which attribute Is Required</param>
        /// <param name="attributeName">The attribute of the volume for which the value is required</param>
        public DescribeVolumeAttributeResponse DescribeVolumeAttribute(string volumeId, string region, string attributeName)
        {
            if (string.IsNullOrEmpty(volumeId))
                throw new ArgumentNullException("volumeId", "VolumeId is null/empty");
            
            var request = new DescribeVolumeAttributeRequest{
                VolumeId = volumeId,
                Attribute = attributeName
            };

            // Uses the client of the given region rather than the current one.
            return GetEC2Client(region).DescribeVolumeAttribute(request);
        }


        /// <summary>
        /// Type and Iops are always sent together. The change runs in the background, and
        /// DescribeVolModification reports its progress.
        /// </summary>
        public VolumeModification ModifyVolume(string volumeId, string region, string volumeType, int  volumeIops)
        {
            ModifyVolumeRequest request = new ModifyVolumeRequest
            {
                VolumeId = volumeId,
                VolumeType = volumeType,
                Iops = volumeIops
            };

            ModifyVolumeResponse response = GetEC2Client(region).ModifyVolume(request);

            return (response.VolumeModification);
        }
        public VolumeModification DescribeVolModification(string volumeId, string region)
        {
            DescribeVolumesModificationsRequest request = new DescribeVolumesModificationsRequest();
            request.VolumeIds.Add(volumeId);

            // Indexes ec2Clients directly without GetRegionEndPoint, so region must already be in
            // SystemName form. An unknown region throws KeyNotFoundException.
            var response = ec2Clients[region].DescribeVolumesModifications(request);

            // Only the first modification record is returned, and a volume with none makes this
            // index throw.
            return (response.VolumesModifications[0]);
        }

        /// <summary>
        /// Modify Instance's Leaf Disk's definition whenever the instance property is synced
        /// </summary>
        public ModifyInstanceAttributeResponse ModifyBlockDevideMapping(string instanceId, VMHardDisk hardDisk)
        {
            // Changes only DeleteOnTermination for the volume attached at deviceName, so hdId must
            // be the id of that attached volume.
            EbsInstanceBlockDeviceSpecification ebi = new EbsInstanceBlockDeviceSpecification();
            ebi.DeleteOnTermination = hardDisk.bDeleteOnTermination;
            ebi.VolumeId = hardDisk.srcDiskInfo.hdId;

            InstanceBlockDeviceMappingSpecification ibdm = new InstanceBlockDeviceMappingSpecification();
            ibdm.DeviceName = hardDisk.deviceName;
            ibdm.Ebs = ebi;

            ModifyInstanceAttributeRequest req = new ModifyInstanceAttributeRequest();
            req.InstanceId = instanceId;
            req.BlockDeviceMappings = new List<InstanceBlockDeviceMappingSpecification>() { ibdm };
            return ec2Client.ModifyInstanceAttribute(req);
        }

        /// <summary>
        /// Changes the IsEbsOptimized and DisableApiTermination attributes of the instance
        /// </summary>
        /// <param name="newValue">True to set them, false to unset them</param>
        /// <param name="attribute">EbsOptimized or DisableApiTermination</param>
        public ModifyInstanceAttributeResponse ModifyInstanceAttribute(string instanceId
            , string attribute, bool newValue, string region)
        {
            ModifyInstanceAttributeRequest req = new ModifyInstanceAttributeRequest();
            req.InstanceId = instanceId;

            // Only these two exact, case-sensitive names set anything. Any other name sends a
            // request carrying only the instance id.
            if (attribute == "EbsOptimized")
                req.EbsOptimized = newValue;
            else if (attribute == "DisableApiTermination")
                req.DisableApiTermination = newValue;

            return GetEC2Client(region).ModifyInstanceAttribute(req);
        }

        /// <summary>
        /// Returns list of existing IAM Instance profiles of an instance
        /// </summary>
        private List<IamInstanceProfileAssociation> DescribeIamRole(string instanceId)
        {
            var request = new DescribeIamInstanceProfileAssociationsRequest();
            List<Filter> filters = new List<Filter>();       // should build the filter
            // Lists this instance's associations through the current client.
            filters.Add(new Filter("instance-id", new List<string>() { instanceId }));
            request.Filters = filters; 
            var response = ec2Client.DescribeIamInstanceProfileAssociations(request);
            return response.IamInstanceProfileAssociations;
        }

        /// <summary>
        /// Associates an IAM instance profile with a running or stopped instance. 
        /// You cannot associate more than one IAM instance profile with an instance.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="iamRole">Name of the IAM role to associate</param>
        public AssociateIamInstanceProfileResponse AddIamRole(string instanceId, string iamRole)
        {
            // The service refuses a second profile on one instance, so an instance that already
            // has one goes through ReplaceIamRole.
            AssociateIamInstanceProfileRequest request = new AssociateIamInstanceProfileRequest();
            request.InstanceId = instanceId;
            IamInstanceProfileSpecification spec = new IamInstanceProfileSpecification();
            spec.Name = iamRole;
            request.IamInstanceProfile = spec;

            return ec2Client.AssociateIamInstanceProfile(request);
        }

        /// <summary>
        /// Disassociates an IAM instance profile from an instance.
        /// </summary>
        /// <param name="instanceId"></param>
        public DisassociateIamInstanceProfileResponse RemoveIamRole(string instanceId)
        {
            // Returns null instead of a response when the instance has no profile, so callers must
            // accept null.
            var iamAssociations = DescribeIamRole(instanceId);
            if ((iamAssociations == null) || (iamAssociations.Count == 0))
            {
                // That's fine, no need to disassociate the IAM role if it doesn't exist
                return null;
            }

            DisassociateIamInstanceProfileRequest request = new DisassociateIamInstanceProfileRequest();

            // Currently, it can be at most 1
            request.AssociationId = iamAssociations[0].AssociationId;

            return ec2Client.DisassociateIamInstanceProfile(request);
        }

        /// <summary>
        /// Replaces an IAM instance profile for a running or stopped instance.
        /// You cannot associate more than one IAM instance profile with an instance.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="newIamRole">Name of the IAM role to replace</param>
        public ReplaceIamInstanceProfileAssociationResponse ReplaceIamRole(string instanceId, string newIamRole)
        {
            // When the instance has no profile, nothing is associated and null is returned; this
            // method never adds one.
            var iamAssociations = DescribeIamRole(instanceId);
            if ((iamAssociations == null) || (iamAssociations.Count == 0))
            {
                // There might be a case where all the source instances has roles and source template
                // might not have IAM roles which can be replaced by this function. Incase if template has
                // no role, we should leave all the instances as it since that's what is preferred!
                return null;
            }

            ReplaceIamInstanceProfileAssociationRequest request = new ReplaceIamInstanceProfileAssociationRequest();

            // Currently, it can be at most 1
            request.AssociationId = iamAssociations[0].AssociationId;

            IamInstanceProfileSpecification spec = new IamInstanceProfileSpecification();
            spec.Name = newIamRole;
            request.IamInstanceProfile = spec;

            return ec2Client.ReplaceIamInstanceProfileAssociation(request);
        }

        public ModifyInstanceAttributeResponse ModifyInstanceAttribute(string instanceId
            , string attribute, string newValue)
        {
            ModifyInstanceAttributeRequest req = new ModifyInstanceAttributeRequest();
            req.InstanceId = instanceId;
            // newValue is applied as the instance type, which EC2 accepts only on a stopped
            // instance.
            req.InstanceType = newValue;
            return ec2Client.ModifyInstanceAttribute(req);
        }

        /// <summary>
        /// Modifies snapshot attributes.
        /// Do NOT perform Parallel calls by assigning seperate thread to execute these API calls...
        /// Inorder to protect instance variables
        /// </summary>
        /// <param name="snapShotId">The ID of the EBS snapshot.</param>
        /// <param name="userId">The ID of the Amazon Web Services account being granted or denied permissions.</param>
        /// <param name="Operation">For ADD and REMOVE</param>
        public ModifySnapshotAttributeResponse ModifySnapshotAttribute(string snapShotId, string userId, string Operation)
        {
            if (string.IsNullOrEmpty(snapShotId))
                throw new ArgumentNullException("snapShotId");

            if (string.IsNullOrEmpty(userId))
                throw new ArgumentNullException("userId");

            if (string.IsNullOrEmpty(Operation))
                throw new ArgumentNullException("Operation");

            //As of now (Janauary 2013), only createVolumePermission attribute can be modified
            ModifySnapshotAttributeRequest request = new ModifySnapshotAttributeRequest();
            // One account is granted or revoked per call.
            CreateVolumePermission permission = new CreateVolumePermission() { UserId = userId };

            CreateVolumePermissionModifications permissionModifications = new CreateVolumePermissionModifications();
            // Operation is compared case-sensitively. Only "ADD" and "REMOVE" pass; anything else
            // throws before a request is sent.
            if (Operation == "ADD")
                permissionModifications.Add = new List<CreateVolumePermission>() { permission };
            else if (Operation == "REMOVE")
                permissionModifications.Remove = new List<CreateVolumePermission>() { permission };
            else
                throw new Exception("Invalid Operation type passed to ModifySnapshotAttribute.Possible values are ADD and REMOVE");

            request.SnapshotId = snapShotId;
            request.CreateVolumePermission = permissionModifications;

            // Goes through the current client, so the snapshot has to be in the selected region.
            ModifySnapshotAttributeResponse response = this.ec2Client.ModifySnapshotAttribute(request);
            if (response == null)
                throw new ArgumentNullException("ModifySnapshotAttributeResponse is null.");

            return response;
        }

        /// <summary>
        /// Modifies image attributes.
        /// Do NOT perform Parallel calls by assigning seperate thread to execute these API calls...
        /// Inorder to protect instance variables
        /// </summary>
        /// <param name="imageId">The ID of the AMI.</param>
        /// <param name="userId">The ID of the Amazon Web Services account being granted or denied permissions.</param>
        /// <param name="Operation">For ADD and REMOVE</param>
        public ModifyImageAttributeResponse ModifyImageAttribute(string imageId, string userId, string Operation)
        {
            if (string.IsNullOrEmpty(imageId))
                throw new ArgumentNullException("imageId");

            if (string.IsNullOrEmpty(userId))
                throw new ArgumentNullException("userId");

            if (string.IsNullOrEmpty(Operation))
                throw new ArgumentNullException("Operation");

            //As of now (Janauary 2013), only LaunchPermission attribute can be modified
            ModifyImageAttributeRequest request = new ModifyImageAttributeRequest();

            LaunchPermission launchPermission = new LaunchPermission() { UserId = userId };

            LaunchPermissionModifications permissionModifications = new LaunchPermissionModifications();
            // Same ADD/REMOVE rule as for snapshots, with one account per call.
            if (Operation == "ADD")
                permissionModifications.Add = new List<LaunchPermission>() { launchPermission };
            else if (Operation == "REMOVE")
                permissionModifications.Remove = new List<LaunchPermission>() { launchPermission };
            else
                throw new Exception("Invalid Operation type passed to ModifySnapshotAttribute.Possible values are ADD and REMOVE");

            request.ImageId = imageId;
            request.LaunchPermission = permissionModifications;

            ModifyImageAttributeResponse response = this.ec2Client.ModifyImageAttribute(request);
            if (response == null)
                throw new ArgumentNullException("ModifyImageAttributeResponse is null.");

            return response;
        }

        /// <summary>
        /// Retrieves the list of security groups with the given groupIds. 
        /// </summary>
        /// <param name="groupIds"></param>
        public List<SecurityGroup> DescribeSecurityGroupsWithGroupId(List<string> groupIds, bool applyFilter = false)
        {
            if (groupIds == null)
                throw new ArgumentNullException("groupIds", "groupIds is null");

            List<Filter> filters = new List<Filter>();
            // With applyFilter, only groups holding at least one tcp rule are returned; without
            // it, no filter list is sent at all.
            if (applyFilter)
                filters.Add(new Filter("ip-permission.protocol", new List<string>() { "tcp" }));

            var dreq = new DescribeSecurityGroupsRequest();
            // An unknown id makes the service fail the whole call rather than skip it.
            dreq.GroupIds = groupIds;
            if (applyFilter)
                dreq.Filters = filters;
            DescribeSecurityGroupsResponse response = ec2Client.DescribeSecurityGroups(dreq);

            if (response == null)
                throw new NullReferenceException("DescribeSecurityGroupsResponse is null");

            return response.SecurityGroups;
        }

        /// <summary>
        /// Describes security groups by Group Name
        /// CAUTION: Use this function wisely to avoid slot-in lot of strings..
        /// </summary>
        /// <param name="groupNames"></param>
        public List<SecurityGroup> DescribeSecurityGroupsWithGroupName(List<string> groupNames, bool applyFilter = false)
        {
            if (groupNames == null)
            {
                throw new ArgumentNullException("groupNames", "groupNames can't be null");
            }

            List<Filter> filters = new List<Filter>();
            if (applyFilter)
                filters.Add(new Filter("ip-permission.protocol", new List<string>() { "tcp" }));

            var dreq = new DescribeSecurityGroupsRequest();
            // Names are resolved in the current client's region.
            dreq.GroupNames = groupNames;
            if (applyFilter)
                dreq.Filters = filters;
            DescribeSecurityGroupsResponse response = ec2Client.DescribeSecurityGroups(dreq);

            if (response == null)
                throw new NullReferenceException("DescribeSecurityGroupsRespons is null.");

            return response.SecurityGroups;
        }

        /// <summary>
        /// Describes all the security group
        /// CAUTION: Use this function wisely to avoid slot-in lot of strings..
        /// </summary>
        public List<SecurityGroup> DescribeSecurityGroups(bool applyFilter, string filterName = "ip-permission.protocol", string filterValue = "tcp")
        {
            var dreq = new DescribeSecurityGroupsRequest();
            // "EC2" as a filter value is a marker, not a real filter. It switches off the
            // server-side filter, and the code below keeps only groups without a VpcId.
            if (filterValue == "EC2")
            {
                applyFilter = false;
            }
            
            if (applyFilter)
            {
                List<Filter> filters = new List<Filter>();
                filters.Add(new Filter(filterName,new List<string>() { filterValue }));
                dreq.Filters = filters;
            }
            DescribeSecurityGroupsResponse response = ec2Client.DescribeSecurityGroups(dreq);
            

            if (response == null)
                throw new NullReferenceException("DescribeSecurityGroupsResponse is null");

            // Example: of group A with VpcId "vpc-1" and group B with none, only B is returned.
            if (filterValue == "EC2")
            {
                List<SecurityGroup> sgList = new List<SecurityGroup>();
                foreach (SecurityGroup sg in response.SecurityGroups)
                {
                    if(String.IsNullOrEmpty(sg.VpcId))
                    {
                        sgList.Add(sg);
                    }
                }
                // The filtered list replaces the response's own list before it is returned.
                response.SecurityGroups = sgList;
            }

            return response.SecurityGroups;
        }

        /// <summary>
        /// Describes key pairs
        /// </summary>
        /// <param name="keyNames"></param>
        public List<KeyPairInfo> DescribeKeyPairs(List<string> keyNames)
        {
            if (keyNames == null)
                throw new ArgumentNullException("keyNames", "KeyNames is null");

            DescribeKeyPairsRequest req = new DescribeKeyPairsRequest();
            // An unknown key name fails the whole call rather than being left out.
            req.KeyNames = keyNames;

            DescribeKeyPairsResponse res = ec2Client.DescribeKeyPairs(req);
            if (res == null)
                throw new NullReferenceException("DescribeKeyPairsResponse is null");

            return res.KeyPairs;
        }

        /// <summary>
        /// Describe keypair
        /// </summary>
        /// <param name="keyName"></param>
        public List<KeyPairInfo> DescribeKeyPairs(string keyName)
        {
            if (string.IsNullOrEmpty(keyName))
                throw new ArgumentNullException("keyName", "keyName is null/empty");

            return DescribeKeyPairs(new List<string>() { keyName });
        }

        /// <summary>
        /// Describe all the keypairs
        /// 
        /// CAUTION: Use this function wisely to avoid slot-in lot of strings..
        /// </summary>
        public List<KeyPairInfo> DescribeKeyPairs()
        {
            DescribeKeyPairsRequest req = new DescribeKeyPairsRequest();
            DescribeKeyPairsResponse res = ec2Client.DescribeKeyPairs(req);
            if (res == null)
                throw new NullReferenceException("DescribeKeyPairsResponse is null");

            return res.KeyPairs;
        }

        /// <summary>
        /// Retrieves the list of snapshots with the given snapshot ids supplied as a list
        /// </summary>
        /// <param name="snapShotIds"> match Snapshot with the given ids supplied as a list</param>
        /// <param name="status">Set to "" by default as no filter by default; else "available | in-use | creating | deleting | deleted | error"</param>
        public List<Snapshot> DescribeSnapshots(List<string> snapShotIds, string status = "")
        {
            // null ids are an error; an empty list sends no ids and leaves the query unrestricted
            // by id.
            if (snapShotIds == null)
                throw new ArgumentNullException("snapShotIds", "snapShotIds can't be null");

            if (status == null)
                throw new ArgumentNullException("status", "status can't be null");

            List<Filter> filters = new List<Filter>();

            // "" adds no status filter.
            if (status != "")
                filters.Add(new Filter("status", new List<string>() { status }));

            var dreq = new DescribeSnapshotsRequest();
            dreq.SnapshotIds = snapShotIds;
            dreq.Filters = filters;

            DescribeSnapshotsResponse response = ec2Client.DescribeSnapshots(dreq);

            if (response == null)
                throw new NullReferenceException("DescribeSnapshotsResponse is null");

            return response.Snapshots;
        }

        /// <summary>
        /// Retrieves the list of snapshots with the given snapshot id
        /// </summary>
        /// <param name="snapShotId"> match Snapshot with the given id</param>
        /// <param name="status">Set to "" by default as no filter by default; else "available | in-use | creating | deleting | deleted | error"</param>
        public List<Snapshot> DescribeSnapshots(string snapShotId, string status = "")
        {
            if (string.IsNullOrEmpty(snapShotId))
            {
                throw new ArgumentNullException("snapShotId", "snapShotId is null / empty");
            }

            return DescribeSnapshots(new List<string>() { snapShotId }, status);
        }

        /// <summary>
        /// Retrieves the list of snapshots for the given volume id
        /// </summary>
        /// <param name="volId"></param>
        /// <param name="status">Set to "" by default as no filter by default; else "available | in-use | creating | deleting | deleted | error"</param>
        public List<Snapshot> DescribeSnapshotsWithVol(string volId, string status = "")
        {
            if (string.IsNullOrEmpty(volId))
            {
                throw new ArgumentNullException("volId", "volid can't be  null/empty");
            }

            if (status == null)
                throw new ArgumentNullException("status", "status can't be null");

            DescribeSnapshotsRequest dreq = new DescribeSnapshotsRequest();

            List<Filter> filters = new List<Filter>();
            // Returns snapshots of the volume in the current region; with status "" every state is
            // included.
            filters.Add(new Filter("volume-id", new List<string>() { volId }));

            if (status != "")
                filters.Add(new Filter("status", new List<string>() { status }));

            dreq.Filters = filters;
            DescribeSnapshotsResponse dresp = ec2Client.DescribeSnapshots(dreq);
            return dresp.Snapshots;
        }

        /// <summary>
        /// Describes the attributes of a supplied snapshot
        /// </summary>
        /// <param name="snapshotId"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public DescribeSnapshotAttributeResponse DescribeSnapshotAttribute(string snapshotId, string attribute)
        {
            if (string.IsNullOrEmpty(snapshotId))
                throw new ArgumentNullException("snapshotId", "snapShotId can't be empty");

            if (string.IsNullOrEmpty(attribute))
                throw new ArgumentNullException("attribute", "attribute can't be empty");

            // The attribute string is wrapped as given and must match a name the service knows.
            var namevalue = new SnapshotAttributeName(attribute);
            var request = new DescribeSnapshotAttributeRequest(snapshotId, namevalue);
            var response = ec2Client.DescribeSnapshotAttribute(request);
            if (response == null)
                throw new NullReferenceException("DescribeSnapshotAttributeResponse is null");

            return response;
        }

        /// <summary>
        /// Describes the attributes of a supplied volume
        /// </summary>
        /// <param name="volId"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public DescribeVolumeAttributeResponse DescribeVolumeAttribute(string volId, string attribute)
        {
            if (string.IsNullOrEmpty(volId))
                throw new ArgumentNullException("volId", "volId can't be empty");

            if (string.IsNullOrEmpty(attribute))
                throw new ArgumentNullException("attribute", "attribute can't be empty");

            DescribeVolumeAttributeRequest reqst = new DescribeVolumeAttributeRequest();
            reqst.Attribute = new VolumeAttributeName(attribute);
            reqst.VolumeId = volId;

            DescribeVolumeAttributeResponse dresp = ec2Client.DescribeVolumeAttribute(reqst);
            if (dresp == null)
                throw new NullReferenceException("DescribeVolumeAttributeResponse is null.");
            return dresp;
        }

        /// <summary>
        /// Describes the attributes of a supplied image like launchPermission,productcodes,blockDeviceMapping.
        /// </summary>
        /// <param name="imageId"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public DescribeImageAttributeResponse DescribeImageAttribute(string imageId, string attribute)
        {
            if (string.IsNullOrEmpty(imageId))
                throw new ArgumentNullException("imageId", "imageId can't be empty");

            if (string.IsNullOrEmpty(attribute))
                throw new ArgumentNullException("attribute", "attribute can't be empty");

            ImageAttributeName imgAttributeName=new ImageAttributeName(attribute);
            DescribeImageAttributeRequest reqst = new DescribeImageAttributeRequest(imageId,imgAttributeName);
            DescribeImageAttributeResponse dresp = ec2Client.DescribeImageAttribute(reqst);
            if (dresp == null)
                throw new NullReferenceException("DescribeImageAttributeResponse is null.");
            return dresp;
        }

        /// <summary>
        /// Starts the set of instances
        /// </summary>
        /// <param name="instanceIds"></param>
        /// <returns></returns>
        public StartInstancesResponse StartInstances(List<string> instanceIds, string region)
        {
            if (instanceIds == null)
                throw new ArgumentNullException("instanceIds", "instanceIds can't be null");

            if (string.IsNullOrEmpty(region))
                throw new ArgumentNullException("region", "region can't be null");

            StartInstancesRequest startReq = new StartInstancesRequest(instanceIds);
            StartInstancesResponse startResp = GetEC2Client(region).StartInstances(startReq);
            if (startResp == null)
                throw new NullReferenceException("StartInstancesResponse is null.");

            return startResp;
        }

        /// <summary>
        /// Starts the instance
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        public StartInstancesResponse StartInstances(string instanceId, string region)
        {
            if (string.IsNullOrEmpty(instanceId))
                throw new ArgumentNullException("instanceIds", "instanceIds can't be null");

            if (string.IsNullOrEmpty(region))
                throw new ArgumentNullException("region", "region can't be null");

            return StartInstances(new List<string>() { instanceId }, region);
        }

        /// <summary>
        /// Reboots the list of instances supplied
        /// </summary>
        /// <param name="instanceIds"></param>
        public RebootInstancesResponse RebootInstances(List<string> instanceIds, string region)
        {
            if (instanceIds == null)
                throw new ArgumentNullException("instanceIds", "instanceIds can't be null");

            if (region == null)
                throw new ArgumentNullException("region", "region can't be null");

            // Rebooting is asynchronous; the response only confirms that the request was accepted.
            RebootInstancesRequest req = new RebootInstancesRequest(instanceIds);
            RebootInstancesResponse response = GetEC2Client(region).RebootInstances(req);
            if (response == null)
                throw new NullReferenceException("StartInstancesResponse is null.");

            return response;
        }

        /// <summary>
        /// Reboots an instance
        /// </summary>
        /// <param name="instanceId"></param>
        public RebootInstancesResponse RebootInstances(string instanceId, string region)
        {
            if (string.IsNullOrEmpty(instanceId))
                throw new ArgumentNullException("instanceIds", "instanceIds can't be null");

            if (region == null)
                throw new ArgumentNullException("region", "region can't be null");

            return RebootInstances(new List<string>() { instanceId }, region);
        }

        /// <summary>
        /// Stops the set of instances
        /// </summary>
        /// <param name="instanceIds"> List of instanceIds</param>
        public StopInstancesResponse StopInstances(List<string> instanceIds, string region)
        {
            if (instanceIds == null)
                throw new ArgumentNullException("instanceIds", "instanceIds can't be null");

            if (region == null)
                throw new ArgumentNullException("region", "region can't be null");

            // Stopping is asynchronous, so the instances can still be stopping when this returns.
            StopInstancesRequest stopReq = new StopInstancesRequest(instanceIds);
            StopInstancesResponse stopResp = GetEC2Client(region).StopInstances(stopReq);
            if (stopResp == null)
                throw new NullReferenceException("StopInstancesResponse is null.");

            return stopResp;
        }

        /// <summary>
        /// Stops single instance
        /// </summary>
        /// <param name="instanceId"></param>
        public StopInstancesResponse StopInstances(string instanceId, string region)
        {
            if (string.IsNullOrEmpty(instanceId))
                throw new ArgumentNullException("instanceIds", "instanceIds can't be null");

            if (region == null)
                throw new ArgumentNullException("region", "region can't be null");

            return StopInstances(new List<string>() { instanceId }, region);
        }

        /// <summary>
        /// Terminates all the supplied instances
        /// </summary>
        /// <param name="instanceIds"></param>
        public TerminateInstancesResponse TerminateInstances(List<string> instanceIds, string region)
        {
            if (instanceIds == null)
                throw new ArgumentNullException("instanceIds", "instanceIds can't be null");

            if (string.IsNullOrEmpty(region))
                throw new ArgumentNullException("region", "region can't be null");

            // Termination cannot be undone, and the service refuses it for instances with
            // DisableApiTermination set.
            TerminateInstancesRequest terminateReq = new TerminateInstancesRequest(instanceIds);
            TerminateInstancesResponse terminateResp = GetEC2Client(region).TerminateInstances(terminateReq);
            if (terminateResp == null)
                throw new NullReferenceException("StopInstancesResponse is null.");

            return terminateResp;
        }

        /// <summary>
        /// Terminates the instance with given instance id
        /// </summary>
        /// <param name="instanceId"></param>
        public TerminateInstancesResponse TerminateInstances(string instanceId, string region)
        {
            if (string.IsNullOrEmpty(instanceId))
                throw new ArgumentNullException("instanceIds", "instanceIds can't be null");

            if (string.IsNullOrEmpty(region))
                throw new ArgumentNullException("region", "region can't be null");

            return TerminateInstances(new List<string>() { instanceId }, region);
        }

        /// <summary>
        /// Creates new volume using the block device mapping and the availability zone
        /// CAUTION: Will not support two different formats of Snapshot Ids !
        /// </summary>
        /// <param name="bdm"></param>
        /// <param name="availabilityZone"></param>
        public CreateVolumeResponse CreateVolume(BlockDeviceMapping bdm, string availabilityZone, string outpostARN="")
        {
            // Size, type and encryption come from bdm.Ebs. The volume is created through the
            // current client, so availabilityZone must be in the selected region.
            CreateVolumeRequest req = new CreateVolumeRequest(availabilityZone, bdm.Ebs.VolumeSize);
            req.VolumeType = bdm.Ebs.VolumeType;

            // Set Iops only for Io1 or Io2
            if (req.VolumeType == VolumeType.Io1 || req.VolumeType == VolumeType.Io2)
                req.Iops = bdm.Ebs.Iops;

            req.Encrypted = bdm.Ebs.Encrypted;

            // Without a key id, the service encrypts with the account's default key.
            if (bdm.Ebs.Encrypted == true)
            {
                if (!string.IsNullOrEmpty(bdm.Ebs.KmsKeyId))
                {
                    req.KmsKeyId = bdm.Ebs.KmsKeyId;
                }
            }

            // An empty ARN creates the volume in the region rather than on an Outpost.
            if(!string.IsNullOrEmpty(outpostARN))
            {
                req.OutpostArn = outpostARN;
            }

            CreateVolumeResponse response = ec2Client.CreateVolume(req);
            if (response == null)
                throw new NullReferenceException("CreateVolumeResponse is null.");

            return response;
        }

        /// <summary>
        /// Creates an Amazon EBS volume that can be attached to an instance in the same Availability Zone. The volume is created from an Amazon EBS snapshot.
        /// </summary>
        /// <param name="snapShotId">The ID of the Amazon EBS snapshot from which to create the volume.</param>
        /// <param name="zone">Availability zone in which to create the new volume.</param>
        /// <param name="volumeType">The volume type: standard or io1 or io2.</param>
        /// <param name="volIOPs">IOPs, only needed with storage type io1 or io2</param>
        /// <param name="sizeInGb">Size of the new volume in gigabytes. If you don't specify a snapshot, this parameter is required. If you specify a snapshot, supplying a size that is larger than the snapshot size is optional; Supplying a size smaller than the snapshot size is not a valid option.</param>
        /// <returns></returns>
        public CreateVolumeResponse CreateVolume(string snapShotId, string zone, string volumeType, int volIOPs,
            int sizeInGb, bool encrypted, string kmsKeyId, List<TagSpecification> tagSpecifications, string outpostARN="")
        {
            if (string.IsNullOrEmpty(snapShotId))
                throw new ArgumentNullException("snapShotId", "snapShotId can't be null");

            if (string.IsNullOrEmpty(zone))
                throw new ArgumentNullException("zone", "zone can't be null");

            CreateVolumeRequest request = new CreateVolumeRequest(zone, snapShotId);

            // 0 keeps the snapshot's own size. A non-zero size smaller than the snapshot is
            // rejected by the service.
            if (sizeInGb != 0)
                request.Size = sizeInGb;

            // An empty volumeType leaves the type to the service default, and volIOPs is then
            // ignored.
            if (!string.IsNullOrEmpty(volumeType))
            {
                request.VolumeType = volumeType;
                if ((volumeType == "io1" || volumeType == "io2"))
                {
                    // The range 100 to 64000 is checked locally before any request is sent. Other
                    // types ignore volIOPs.
                    if (volIOPs < 100 || volIOPs > 64000)
                        throw new ArgumentNullException("IOPS", "Invalid IOPS is passed for Provisioned SSD (io1/io2) volumes. Allowed value range is 100 to 64000.");

                    request.Iops = volIOPs;
                }
            }

            if(!string.IsNullOrEmpty(outpostARN))
            {
                request.OutpostArn = outpostARN;
            }

            // When encrypted is false, Encrypted stays unset, so the snapshot's encryption and the
            // account defaults decide.
            if (encrypted)
            {
                request.Encrypted = encrypted;
                if (!string.IsNullOrEmpty(kmsKeyId))
                    request.KmsKeyId = kmsKeyId;
            }

            // Tags are applied at creation only when at least one spec is given.
            if (tagSpecifications != null && tagSpecifications.Count > 0)
            {
                request.TagSpecifications = tagSpecifications;
            }

            var response = ec2Client.CreateVolume(request);
            if (response == null)
                throw new NullReferenceException("CreateVolumeResponse is null.");

            return response;
        }

        /// <summary>
        /// Creates new volume using the supplied existing snapshot id, block device mapping and the availability zone.
        /// This will just overwrites the Ebs VolumeSize attribute in the BlockDeviceMapping object.
        /// </summary>
        /// <param name="bdm"></param>
        /// <param name="snapshotId"></param>
        /// <param name="availabilityZone"></param>
        public CreateVolumeResponse CreateVolume(BlockDeviceMapping bdm, string snapshotId, string availabilityZone, string outpostARN)
        {
            if (bdm == null)
                throw new ArgumentNullException("bdm", "block device mapping ca't be null.");

            if (string.IsNullOrEmpty(snapshotId))
                throw new ArgumentNullException("snapshotId", "snapshotId can.t be null/empty");

            if (string.IsNullOrEmpty(availabilityZone))
                throw new ArgumentNullException("availabilityzone", "availabilityZone can't be null/empty");

            // Only the size comes from bdm; type, IOPS and encryption are not taken from it here.
            CreateVolumeRequest cvr = new CreateVolumeRequest();
            cvr.AvailabilityZone = availabilityZone;
            cvr.SnapshotId = snapshotId;
            // Must be at least the snapshot's size, or the service rejects the request.
            cvr.Size = bdm.Ebs.VolumeSize;

            if(!string.IsNullOrEmpty(outpostARN))
            {
                cvr.OutpostArn = outpostARN;
            }

            CreateVolumeResponse response = ec2Client.CreateVolume(cvr);
            if (response == null)
                throw new NullReferenceException("CreateVolumeResponse is null");

            return response;
        }

        /// <summary>
        /// Attaches an Amazon EBS volume to a running instance and exposes it to the instance with the specified device name.
        /// Currently, each instance can support a maximum of 19 EBS volumes for Standard instance types.
        /// 
        /// CAUTION: WARNING: If a volume has an AWS Marketplace product code:
        /// * The volume can only be attached to the root device of a stopped instance.
        /// * You must be subscribed to the AMI that is associated with the product code that is attached to the volume.
        /// * The configuration (instance type, operating system) of the instance must support that specific AMI.
        /// * The AMI being subscribed to must not be Disabled
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="volumeId"></param>
        /// <param name="deviceName"></param>
        public AttachVolumeResponse AttachVolume(string instanceId, string volumeId, string deviceName)
        {
            if (string.IsNullOrEmpty(instanceId))
                throw new ArgumentNullException("instanceId", "instanceId can't be null/empty");

            if (string.IsNullOrEmpty(volumeId))
                throw new ArgumentNullException("volumeId", "volumeId can't be null/empty");

            if (string.IsNullOrEmpty(deviceName))
                throw new ArgumentNullException("deviceName", "deviceName can't be null/empty");

            // The request constructor takes the volume first and then the instance, the reverse of
            // this method's parameter order.
            AttachVolumeRequest req = new AttachVolumeRequest(volumeId, instanceId, deviceName);
            AttachVolumeResponse response = ec2Client.AttachVolume(req);
            if (response == null)
                throw new NullReferenceException("AttachVolumeResponse is null.");

            return response;
        }

        /// <summary>
        /// Detaches an Amazon EBS volume from an instance. Make sure to unmount any file systems on the device within your operating system before detaching the volume.
        /// 
        /// Detaching a volume that is still mounted can lead to data corruption.
        /// </summary>
        /// <param name="volumeId"></param>
        /// <param name="forceDetach"></param>
        public DetachVolumeResponse DetachVolume(string volumeId, bool forceDetach = false)
        {
            if (string.IsNullOrEmpty(volumeId))
                throw new ArgumentNullException("volumeId", "volumeId can't be null/empty");

            DetachVolumeRequest req = new DetachVolumeRequest(volumeId);
            // A forced detach does not wait for the instance to flush, so unwritten data on the
            // volume can be lost.
            req.Force = forceDetach;
            DetachVolumeResponse response = ec2Client.DetachVolume(req);
            if (response == null)
                throw new NullReferenceException("DetachVolumeResponse is null.");

            return response;
        }

        /// <summary>
        /// Deletes volume
        /// </summary>
        /// <param name="volumeId"></param>
        public DeleteVolumeResponse DeleteVolume(string volumeId)
        {
            if (string.IsNullOrEmpty(volumeId))
                throw new ArgumentNullException("volumeId", "volumeId can't be null/empty");

            DeleteVolumeRequest req = new DeleteVolumeRequest(volumeId);
            DeleteVolumeResponse response = ec2Client.DeleteVolume(req);
            if (response == null)
                throw new NullReferenceException("DeleteVolumeResponse is null.");

            return response;
        }

        /// <summary>
        /// Create Snapshot
        /// </summary>
        /// <param name="volumeId"></param>
        /// <param name="description"></param>
        /// <returns></returns>
        public CreateSnapshotResponse CreateSnapshot(string volumeId, string description)
        {
            if (string.IsNullOrEmpty(volumeId))
                throw new ArgumentNullException("volumeId", "volumeId can't be null/empty");

            CreateSnapshotRequest req = new CreateSnapshotRequest();
            req.VolumeId = volumeId;
            // An empty description sends none.
            if(!string.IsNullOrEmpty(description))
                req.Description = description;

            CreateSnapshotResponse response = ec2Client.CreateSnapshot(req);
            if (response == null)
                throw new NullReferenceException("CreateSnapshotResponse is null.");

            return response;
        }

        /// <summary>
        /// Deletes a snapshot
        /// </summary>
        /// <param name="snapshotId"></param>
        /// <returns></returns>
        public DeleteSnapshotResponse DeleteSnapshot(string snapshotId)
        {
            if (string.IsNullOrEmpty(snapshotId))
                throw new ArgumentNullException("snapshotId", "snapshotId can't be null/empty");

            DeleteSnapshotRequest req = new DeleteSnapshotRequest(snapshotId);
            DeleteSnapshotResponse response = ec2Client.DeleteSnapshot(req);
            if (response == null)
                throw new NullReferenceException("DeleteSnapshotResponse is null.");

            return response;
        }

        /// <summary>
        /// Initiates the copy of an Amazon EBS snapshot to the current region or a different destination region.
        /// Important: Copies of encrypted Amazon EBS snapshots remain encrypted. 
        /// Copies of unencrypted snapshots remain unencrypted, unless you choose to encrypt them during the copy operation.
        /// </summary>
        /// <param name="snapshotId"></param>
        /// <param name="sourceRegion"></param>
        /// <param name="destRegion"></param>
        /// <param name="encrypted"></param>
        /// <param name="keyArn"></param>
        public CopySnapshotResponse CopySnapshot(string snapshotId, string sourceRegion
            , string destRegion, bool encrypted, string keyArn)
        {
            if (string.IsNullOrEmpty(snapshotId))
                throw new ArgumentNullException("snapshotId", "snapshotId can't be null/empty");

            if (string.IsNullOrEmpty(sourceRegion))
                throw new ArgumentNullException("sourceRegion", "snapshotId can't be null/empty");

            if (string.IsNullOrEmpty(destRegion))
                throw new ArgumentNullException("destRegion", "snapshotId can't be null/empty");

            // The copy is requested through the destination region's client, because a copy is
            // started from the region it goes to. sourceRegion names where the snapshot is now.
            CopySnapshotRequest req = new CopySnapshotRequest();
            req.SourceSnapshotId = snapshotId;
            req.SourceRegion = sourceRegion;
            req.DestinationRegion = destRegion;
            req.Encrypted = encrypted;
            // keyArn is only read when encrypted is true.
            if (req.Encrypted == true)
                req.KmsKeyId = keyArn;

            CopySnapshotResponse response = GetEC2Client(destRegion).CopySnapshot(req);
            if (response == null)
                throw new NullReferenceException("CopySnapshotResponse is null.");

            return response;
        }

        /// <summary>
        /// Creates a network interface in the specified subnet.
        /// </summary>
        /// <param name="subnetId">The ID of the subnet to associate with the network interface.</param>
        /// <param name="securityGroups">The IDs of the security groups.</param>
        /// <returns>Information about the network interface.</returns>
        public CreateNetworkInterfaceResponse CreateNetworkInterface(string subnetId, List<string> securityGroups)
        {
            if (string.IsNullOrEmpty(subnetId))
                throw new ArgumentNullException("subnet Id can't be null or empty.");

            CreateNetworkInterfaceRequest request = new CreateNetworkInterfaceRequest();
            request.SubnetId = subnetId;

            // Without groups, the interface gets its VPC's default security group.
            if (securityGroups != null && securityGroups.Count()>0 )
            {
                request.Groups = securityGroups;
            }

            CreateNetworkInterfaceResponse response = this.ec2Client.CreateNetworkInterface(request);
            if (response == null)
                throw new NullReferenceException("CreateNetworkInterfaceResponse is null.");

            return response;
        }

        /// <summary>
        /// Attaches a network interface to an instance.
        /// </summary>
        /// <param name="networkInterfaceId">The Id of the network interface.</param>
        /// <param name="instanceId">The Id of the instance to which to attach the interface.</param>
        /// <param name="deviceIndex">The index of the device for the network interface attachment on the instance.</param>
        /// <returns>AttachmentId: The ID of the network interface attachment.</returns>
        public string AttachNetworkInterface(string networkInterfaceId, string instanceId, int deviceIndex)
        {
            if (string.IsNullOrEmpty(networkInterfaceId))
                throw new ArgumentNullException("Network Interface Id can't be null or empty.");

            if (string.IsNullOrEmpty(instanceId))
                throw new ArgumentNullException("Instance Id can't be null or empty.");

            AttachNetworkInterfaceRequest request = new AttachNetworkInterfaceRequest();
            request.NetworkInterfaceId = networkInterfaceId;
            request.InstanceId = instanceId;
            request.DeviceIndex = deviceIndex;

            // Keep the returned AttachmentId, because detaching and
            // ModifyNetworkInterfaceAttribute need it.
            AttachNetworkInterfaceResponse response = this.ec2Client.AttachNetworkInterface(request);
            if (response == null)
                throw new ArgumentNullException("AttachNetworkInterfaceResponse is null.");

            return response.AttachmentId;
        }

        /// <summary>
        /// Creates a keypair
        /// </summary>
        /// <param name="keyName"></param>
        public CreateKeyPairResponse CreateKeyPair(string keyName)
        {
            if (string.IsNullOrEmpty(keyName))
                throw new ArgumentNullException("KeyName can't be null or empty");

            // The private key comes back only in this response and cannot be fetched later.
            CreateKeyPairRequest req = new CreateKeyPairRequest(keyName);
            CreateKeyPairResponse response = ec2Client.CreateKeyPair(req);
            if (response == null)
                throw new NullReferenceException("CreateKeyPairResponse is null");

            return response;
        }

        /// <summary>
        /// Deletes the key with given name
        /// </summary>
        /// <param name="keyName"></param>
        public DeleteKeyPairResponse DeleteKeyPair(string keyName)
        {
            if (string.IsNullOrEmpty(keyName))
                throw new ArgumentNullException("KeyName can't be null or empty");

            DeleteKeyPairRequest req = new DeleteKeyPairRequest(keyName);
            DeleteKeyPairResponse response = ec2Client.DeleteKeyPair(req);
            if (response == null)
                throw new NullReferenceException("DeleteKeyPairResponse is null");

            return response;
        }

        /// <summary>
        /// Creates a security group
        /// </summary>
        public CreateSecurityGroupResponse CreateSecurityGroup(string groupName, string groupDescription)
        {
            if (string.IsNullOrEmpty(groupName))
                throw new ArgumentNullException("groupName", "GroupName can't be null or empty");

            if (string.IsNullOrEmpty(groupDescription))
                throw new ArgumentNullException("GroupDescription", "GroupDescription can't be null or empty");

            var csgr = new CreateSecurityGroupRequest(groupName, groupDescription);
            var response = ec2Client.CreateSecurityGroup(csgr);
            if (response == null)
                throw new NullReferenceException("CreateSecurityGroupResponse is null.");

            return response;
        }

        /// <summary>
        /// Deletes the security group with the given name
        /// </summary>
        public DeleteSecurityGroupResponse DeleteSecurityGroup(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
                throw new ArgumentNullException("groupName", "GroupName can't be null or empty");

            var dsgr = new DeleteSecurityGroupRequest(groupName);
            var response = ec2Client.DeleteSecurityGroup(dsgr);
            if (response == null)
                throw new NullReferenceException("DeleteSecurityGroupResponse is null.");
            return response;
        }

        /// <summary>
        /// Launches the specified number of instances using an AMI for which you have permissions. 
        /// Instances are created in a random selection of the Availability Zones
        /// You can specify whether to launch the instances into Amazon EC2-Classic or Amazon Virtual Private Cloud (Amazon VPC).
        /// </summary>
        /// <param name="imageId"></param>
        /// <param name="instanceType"></param>
        /// <param name="preferredZone"></param>
        /// <param name="keyPairName"></param>
        /// <param name="securityGroupIds"></param>
        /// <param name="subNet"></param>
        public RunInstancesResponse RunInstances(string imageId, string instanceType, string preferredZone,
            string keyPairName, List<string> securityGroupIds, string subNet, List<BlockDeviceMapping> bdmList,
            List<InstanceNetworkInterfaceSpecification> networkInterfaces, string userData, bool terminationProtection, string roleName,
            List<TagSpecification> tagSpecifications)
        {
            if (string.IsNullOrEmpty(imageId))
                throw new ArgumentNullException("imageId", "imageId is null or empty");

            if (string.IsNullOrEmpty(instanceType))
                throw new ArgumentNullException("instanceType", "instanceType is null or empty");

            if (string.IsNullOrEmpty(preferredZone))
                throw new ArgumentNullException("preferredZone", "preferredZone is null or empty");

            // Placement always names preferredZone, so a given subnet has to be in that same zone.
            Placement plc = new Placement();
            plc.AvailabilityZone = preferredZone;

            // Minimum and maximum count are both 1: exactly one instance is launched, or the call
            // fails.
            RunInstancesRequest request = new RunInstancesRequest(imageId, 1, 1);
            request.InstanceType = instanceType;
            request.Placement = plc;
            request.DisableApiTermination = terminationProtection;

            if (!string.IsNullOrEmpty(keyPairName))
                request.KeyName = keyPairName;

            if (securityGroupIds != null && securityGroupIds.Count > 0)
                request.SecurityGroupIds = securityGroupIds;

            if (!string.IsNullOrEmpty(subNet))
                request.SubnetId = subNet;

            if (!string.IsNullOrEmpty(roleName))
            {
                request.IamInstanceProfile = new IamInstanceProfileSpecification();
                request.IamInstanceProfile.Name = roleName;
            }

            if(networkInterfaces != null && networkInterfaces.Count > 0 )
            {
                request.NetworkInterfaces = networkInterfaces;
            }

            if (tagSpecifications != null && tagSpecifications.Count > 0)
            {
                request.TagSpecifications = tagSpecifications;
            }

            // A null list keeps the AMI's own mappings; a given list is sent as it is.
            if (bdmList != null)
                request.BlockDeviceMappings = bdmList;

            // UserData is passed unchanged, so callers supply it already Base64-encoded.
            if (!string.IsNullOrEmpty(userData))
                request.UserData = userData;

            RunInstancesResponse response = ec2Client.RunInstances(request);
            if (response == null)
                throw new NullReferenceException("RunInstancesResponse is null.");

            return response;
        }

        /// <summary>
        /// Describes the account attributes with the given names,
        /// by default "supported-platforms" and "default-vpc"
        /// </summary>
        /// <param name="attributeNames"></param>
        public List<AccountAttribute> DesribeAccountAttribute(List<string> attributeNames = null)
        {
            DescribeAccountAttributesRequest req = new DescribeAccountAttributesRequest();
            // null asks for the two default attributes; an empty list is sent as given.
            if (attributeNames == null)
                req.AttributeNames = new List<string> { "supported-platforms", "default-vpc" };
            else
                req.AttributeNames = attributeNames;

            DescribeAccountAttributesResponse resp = ec2Client.DescribeAccountAttributes(req);
            return resp.AccountAttributes;
        }

        /// <summary>
        /// Enables detailed monitoring for a running instance
        /// CAUTION: If you are currently using basic monitoring, enabling detailed monitoring will incur charges;
        /// you will no longer receive data in 1-minute periods, and you will be charged for detailed monitoring
        /// at the rates shown in the Amazon CloudWatch product page (http://aws.amazon.com/cloudwatch/), instead of basic monitoring rates.
        /// </summary>
        public MonitorInstancesResponse MonitorInstances(string instanceId)
        {
            if (string.IsNullOrEmpty(instanceId))
                throw new ArgumentNullException("instanceId", "instanceId is null or empty");

            return MonitorInstances(new List<string>() { instanceId });
        }

        /// <summary>
        /// Enables detailed monitoring for a running instance
        /// </summary>
        public MonitorInstancesResponse MonitorInstances(List<string> instanceIds)
        {
            if (instanceIds == null)
                throw new ArgumentNullException("instanceIds", "instanceId can't be null");

            var miReq = new MonitorInstancesRequest(instanceIds);
            var miResp = ec2Client.MonitorInstances(miReq);
            if (miResp == null)
                throw new NullReferenceException("MonitorInstancesResponse is null");

            return miResp;
        }

        /// <summary>
        /// Disables detailed monitoring for a running instance
        /// </summary>
        public UnmonitorInstancesResponse UnMonitorInstances(string instanceId)
        {
            if (string.IsNullOrEmpty(instanceId))
                throw new ArgumentNullException("instanceId", "instanceId is null or empty");

            return UnMonitorInstances(new List<string>() { instanceId });
        }

        /// <summary>
        /// Disables detailed monitoring for running instances
        /// </summary>
        public UnmonitorInstancesResponse UnMonitorInstances(List<string> instanceIds)
        {
            if (instanceIds == null)
                throw new ArgumentNullException("instanceIds", "instanceId can't be null");

            var unmonitorReq = new UnmonitorInstancesRequest(instanceIds);
            var unmonitorResp = ec2Client.UnmonitorInstances(unmonitorReq);
            if (unmonitorResp == null)
                throw new NullReferenceException("MonitorInstancesResponse is null");

            return unmonitorResp;
        }

        /// <summary>
        /// Resets an AMI attribute to its default value.
        /// The productCodes attribute can't be reset.
        /// </summary>
        public ResetImageAttributeResponse ResetImageAttribute(string imageId, string attribute)
        {
            if (string.IsNullOrEmpty(imageId))
                throw new ArgumentNullException("imageId", "imageId can't be null/empty");

            if (string.IsNullOrEmpty(attribute))
                throw new ArgumentNullException("attribute", "attribute can't be null/empty");

            ResetImageAttributeRequest req = new ResetImageAttributeRequest(imageId, attribute);
            ResetImageAttributeResponse response = ec2Client.ResetImageAttribute(req);
            if (response == null)
                throw new NullReferenceException("ResetImageAttributeResponse is null.");

            return response;
        }

        /// <summary>
        /// Registers an AMI
        /// </summary>
        /// <param name="imageLocation"></param>
        public RegisterImageResponse RegisterImage(string imageLocation)
        {
            if (string.IsNullOrEmpty(imageLocation))
                throw new ArgumentNullException("Image Location can't be null or empty");

            RegisterImageRequest req = new RegisterImageRequest(imageLocation);
            RegisterImageResponse response = ec2Client.RegisterImage(req);
            if (response == null)
                throw new NullReferenceException("RegisterImageResponse is null.");
            return response;
        }

        /// <summary>
        /// Adds one or more inbound rules to a security group.
        /// CAUTION: Since we allow only create operation but not update or attach the existing tempsecurity group, uses additional fields like ipProtocol and cidrIp
        /// This is non-persistant, i.e. deleting security group also deletes these rules
        /// </summary>
        public AuthorizeSecurityGroupIngressResponse AuthorizeSecurityGroup(string groupName, short fromPort, short toPort, string cidrIp, string protocol = "tcp")
        {
            if (string.IsNullOrEmpty(groupName))
                throw new ArgumentNullException("groupName", "groupName can't be null/empty");

            if (string.IsNullOrEmpty(cidrIp))
                throw new ArgumentNullException("cidrIp", "cidrIp can't be null/empty");

            if (string.IsNullOrEmpty(protocol))
                throw new ArgumentNullException("protocol", "protocol can't be null/empty");

            // One rule covers one CIDR and the ports fromPort to toPort for the protocol.
            IpPermission ipPermission = new IpPermission();

            IpRange ipRange = new IpRange();
            ipRange.CidrIp = cidrIp;
            ipPermission.Ipv4Ranges.Add(ipRange);

            ipPermission.ToPort = toPort;
            ipPermission.FromPort = fromPort;
            ipPermission.IpProtocol = protocol;

            AuthorizeSecurityGroupIngressRequest req = new AuthorizeSecurityGroupIngressRequest(groupName, new List<IpPermission>() { ipPermission });//Can invoke thios call only with sg-name or groupid
            AuthorizeSecurityGroupIngressResponse response = ec2Client.AuthorizeSecurityGroupIngress(req);
            if (response == null)
                throw new NullReferenceException("AuthorizeSecurityGroupIngressResponse is null.");

            return response;
        }

        /// <summary>
        /// Removes one or more ingress rules from a security group. 
        /// The values that you specify in the revoke request (for example, ports) must match the existing rule's values for the rule to be removed.
        /// </summary>
        public RevokeSecurityGroupIngressResponse RevokeSecurityGroup(string groupName, short fromPort, short toPort, string cidrIp, string protocol = "tcp")
        {
            if (string.IsNullOrEmpty(groupName))
                throw new ArgumentNullException("groupName", "groupName can't be null/empty");

            if (string.IsNullOrEmpty(cidrIp))
                throw new ArgumentNullException("cidrIp", "cidrIp can't be null/empty");

            if (string.IsNullOrEmpty(protocol))
                throw new ArgumentNullException("protocol", "protocol can't be null/empty");

            IpPermission ipPermission = new IpPermission();

            IpRange ipRange = new IpRange();
            ipRange.CidrIp = cidrIp;
            ipPermission.Ipv4Ranges.Add(ipRange);
            
            ipPermission.ToPort = toPort;
            ipPermission.FromPort = fromPort;
            ipPermission.IpProtocol = protocol;

            // Every field of this rule must equal a stored rule, otherwise nothing is removed.
            RevokeSecurityGroupIngressRequest req = new RevokeSecurityGroupIngressRequest(groupName, new List<IpPermission>() { ipPermission });
            RevokeSecurityGroupIngressResponse response = ec2Client.RevokeSecurityGroupIngress(req);
            if (response == null)
                throw new NullReferenceException("RevokeSecurityGroupIngressResponse is null.");

            return response;
        }

        /// <summary>
        /// Retrieves the encrypted administrator password for an instance running Windows.
        /// 
        /// CAUTION WARNING: The Windows password is only generated the first time an AMI is launched. 
        /// It is not generated for rebundled AMIs or after the password is changed on an instance.
        /// The password is encrypted using the key pair that you specified when you launched the instance.
        /// You must decrypt the password using private key.
        /// </summary>
        public GetPasswordDataResponse GetPasswordData(string instanceId)
        {
            if (string.IsNullOrEmpty(instanceId))
                throw new ArgumentNullException("InstanceId", "InstanceId can't be null or empty");

            // Password data stays empty until the instance has generated it, and it is encrypted
            // with the launch key pair.
            GetPasswordDataRequest req = new GetPasswordDataRequest(instanceId);

            GetPasswordDataResponse res = ec2Client.GetPasswordData(req);
            if (res == null)
                throw new NullReferenceException("GetPasswordDataResponse is null.");

            return res;
        } 

        /// <summary>
        /// Creates a new Tag for the given resource
        /// </summary>
        /// <param name="resourceId"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public CreateTagsResponse setTag(string resourceId, string key, string value)
        {
            if (string.IsNullOrEmpty(resourceId))
                throw new ArgumentNullException("resourceId", "resourceId can't be null or empty");

            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key", "key can't be null or empty");

            List<Tag> tags = new List<Tag>();
            // CreateTags replaces the value when the key already exists on the resource; value may
            // be empty.
            tags.Add(new Tag(key, value));

            CreateTagsRequest setreq = new CreateTagsRequest(new List<string>() { resourceId }, tags);
            CreateTagsResponse setres = ec2Client.CreateTags(setreq);
            if (setres == null)
                throw new NullReferenceException("CreateTagsResponse is null.");

            return setres;
        }

        /// <summary>
        /// Deletes the specified tag. Both key and value of the tag must match in order for the specified tag to be deleted.
        /// </summary>
        /// <param name="resourceId"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public bool DeleteTag(string resourceId, string key, string value)
        {
            if (string.IsNullOrEmpty(resourceId))
                throw new ArgumentNullException("resourceId", "resourceId can't be null or empty");

            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key", "key can't be null or empty");
            DeleteTagsRequest req = new DeleteTagsRequest();
            req.Resources = new List<string>() { resourceId };

            Tag tag = new Tag();
            tag.Key = key;

            // Without a value, only the key is sent, which deletes the tag whatever its value.
            // With a value, the tag is removed only if the value matches.
            if (!string.IsNullOrEmpty(value))
                tag.Value = value;

            req.Tags = new List<Tag>() { tag };
            DeleteTagsResponse res = ec2Client.DeleteTags(req);
            // Always true; a failed call throws.
            return true;
        }

        /// <summary>
        /// Gets the value of the corresponding key for the given resourceId, which is an combination of the unique key and its value.
        /// </summary>
        /// <param name="resourceId"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public bool GetTagValue(string resourceId, string key, ref string value)
        {
            if (string.IsNullOrEmpty(resourceId))
                throw new ArgumentNullException("resourceId", "resourceId can't be null or empty");

            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key", "key can't be null or empty");

            // An empty region uses the current client, and an empty value becomes the "*"
            // wildcard, so any value of the key matches.
            DescribeTagsResponse response = GetTagList("", "", resourceId, key, "");
            // Only the first returned tag with this exact key counts. value stays unchanged when
            // false is returned.
            TagDescription tag = response.Tags?.FirstOrDefault(t => t.Key == key);
            if (tag == null)
            {
                return false;
            }
            else
            {
                value = tag.Value;
                return true;
            }
        }

        /// <summary>
        /// Gets the tags for the specified attributes supplied as string.
        /// </summary>
        /// <param name="strResourceType"></param>
        /// <param name="resourceId"></param>
        /// <param name="strKey"></param>
        /// <param name="strValue"></param>
        public DescribeTagsResponse GetTagList(string region, string strResourceType, string resourceId, string strKey, string strValue)
        {
            List<Filter> filters = new List<Filter>();

            if (!string.IsNullOrEmpty(strResourceType))
                filters.Add(new Filter("resource-type", new List<string>() { strResourceType }));

            if (!string.IsNullOrEmpty(resourceId))
                filters.Add(new Filter("resource-id", new List<string>() { resourceId }));

            if (!string.IsNullOrEmpty(strKey))
            {
                Filter f2 = new Filter();
                // "*" is the wildcard in EC2 filter values, so a literal "*" key is escaped as
                // "\*".
                if (strKey == "*")
                    strKey = "\\*";
                f2.Name = "tag:" + strKey;

                // A literal "*" is escaped the same way, and an empty value becomes "*" to match
                // every value. Any other value gets each backslash doubled so it is read
                // literally; for example, a\b is sent as a\\b.
                if (strValue == "*")
                    strValue = "\\*";
                else if (string.IsNullOrEmpty(strValue))
                    strValue = "*";
                else
                    strValue = strValue.Replace("\\", "\\\\");
                
                f2.Values = new List<string>() { strValue };

                filters.Add(f2);
            }

            DescribeTagsRequest req = new DescribeTagsRequest(filters);
            DescribeTagsResponse response;
            // An empty region uses the current client.
            if (string.IsNullOrEmpty(region))
            {
                response = ec2Client.DescribeTags(req);
            }
            else
            {
                response = GetEC2Client(region).DescribeTags(req);
            }

            if (response == null)
                throw new NullReferenceException("DescribeTagsResponse is null.");

            return response;
        }

        /// <summary>
        /// Describes the subnets with given state
        /// </summary>
        /// <param name="state"></param>
        public List<Subnet> DescribeSubnet(string state = "")
        {
            if (state == null)
                throw new ArgumentNullException("state", "state can't be null.");

            var pReq = new DescribeSubnetsRequest();
            List<Filter> filters = new List<Filter>();
            // "" returns subnets in every state.
            if (state != "")
                filters.Add(new Filter("state", new List<string>() { state }));

            pReq.Filters = filters;

            var pRes = ec2Client.DescribeSubnets(pReq);
            if (pRes == null)
                throw new NullReferenceException("DescribeSubnetsResponse is null.");

            return pRes.Subnets;
        }


        /// <summary>
        /// Describe network Interface for a Subnet with a state.
        /// </summary>
        /// <param name="subnetId">Id of the subnet</param>
        /// <param name="state">desired state</param>
        /// <returns>List of network Interfacea</returns>
        public List<NetworkInterface> DescribeNetworkInterface(string subnetId, string state)
        {
            var pReq = new DescribeNetworkInterfacesRequest();
            List<Filter> filters = new List<Filter>();
            filters.Add(new Filter("subnet-id", new List<string>() { subnetId }));
            // Both filters must match, and the status filter takes values such as "available" or
            // "in-use".
            filters.Add(new Filter("status", new List<string>() { state }));            

            pReq.Filters = filters;

            DescribeNetworkInterfacesResponse pRes = ec2Client.DescribeNetworkInterfaces(pReq);
            if (pRes == null)
                throw new NullReferenceException("DescribeNetworkInterfacesResponse is null.");

            return pRes.NetworkInterfaces;
        }

        /// <summary>
        /// Describe a network Interface with the given id.
        /// </summary>
        /// <param name="networkInterfaceId">Id of the network interface</param>
        /// <returns>The network interface</returns>
        public NetworkInterface DescribeNetworkInterface(string networkInterfaceId)
        {
            var pReq = new DescribeNetworkInterfacesRequest();            
            pReq.NetworkInterfaceIds = new List<string>() { networkInterfaceId };

            DescribeNetworkInterfacesResponse pRes = ec2Client.DescribeNetworkInterfaces(pReq);
            if (pRes == null || pRes.NetworkInterfaces == null)
                throw new NullReferenceException("DescribeNetworkInterfacesResponse is null.");

            // Only the first interface of the response is returned.
            return pRes.NetworkInterfaces[0];
        }

        /// <summary>
        /// Describe network Interface for a particular zone.
        /// </summary>
        /// <param name="zone">Name of the availability zone</param>
        /// <param name="state">desired state</param>
        /// <returns>List of network Interfacea</returns>
        public List<NetworkInterface> DescribeNetworkInterfacePerZone(string zone, string state)
        {
            var pReq = new DescribeNetworkInterfacesRequest();
            List<Filter> filters = new List<Filter>();
            filters.Add(new Filter("availability-zone", new List<string>() { zone }));
            filters.Add(new Filter("status", new List<string>() { state }));

            pReq.Filters = filters;

            DescribeNetworkInterfacesResponse pRes = ec2Client.DescribeNetworkInterfaces(pReq);
            if (pRes == null)
                throw new NullReferenceException("DescribeNetworkInterfacesResponse is null.");

            return pRes.NetworkInterfaces;
        }

        /// <summary>
        /// Describes a subnet for the given zone
        /// It finds the instance whose ZoneName matches
        /// </summary>
        /// <param name="zone"></param>
        public List<Subnet> DescribeSubnet(List<AvailabilityZone> zones, string vpcId)
        {
            if (zones == null)
                throw new ArgumentNullException("state", "state can't be null.");

            var zReq = new DescribeSubnetsRequest();

            List<Filter> filters = new List<Filter>();
            List<string> Zonetofilter = new List<string>();
            foreach (AvailabilityZone zone in zones)
                Zonetofilter.Add(zone.ZoneName);

            filters.Add(new Filter("availability-zone", Zonetofilter));
            // A subnet must be in one of the zones and also in the VPC.
            filters.Add(new Filter("vpc-id", new List<string>() { vpcId }));
            zReq.Filters = filters;

            DescribeSubnetsResponse zRes = ec2Client.DescribeSubnets(zReq);
            if (zRes == null)
                throw new NullReferenceException("DescribeSubnetsResponse is null.");

            return zRes.Subnets;
        }

        /// <summary>
        /// Describes the subnets of the given VPC
        /// </summary>
        /// <param name="vpcId"></param>
        public List<Subnet> DescribeSubnetWithVpcId(string vpcId)
        {
            if (string.IsNullOrEmpty(vpcId))
                throw new ArgumentNullException("vpcid", "vpcid can't be null.");

            var zReq = new DescribeSubnetsRequest();

            List<Filter> filters = new List<Filter>();
            filters.Add(new Filter("vpc-id", new List<string>() { vpcId }));
            zReq.Filters = filters;

            DescribeSubnetsResponse zRes = ec2Client.DescribeSubnets(zReq);
            if (zRes == null)
                throw new NullReferenceException("DescribeSubnetsResponse is null.");

            return zRes.Subnets;
        }

        /// <summary>
        /// Describes the subnets with the given subnet ids
        /// </summary>
        /// <param name="subNetIds"></param>
        public List<Subnet> DescribeSubnetWithSubnetIds(List<string> subNetIds, string region)
        {
            if (subNetIds == null)
                 throw new ArgumentNullException("subNetIds", "subNetIds can't be null.");

            var zReq = new DescribeSubnetsRequest();

            zReq.SubnetIds = subNetIds;

            DescribeSubnetsResponse zRes = new DescribeSubnetsResponse();
            // An empty region uses the current client.
            if(string.IsNullOrEmpty(region))
                zRes = ec2Client.DescribeSubnets(zReq);
            else
                zRes = GetEC2Client(region).DescribeSubnets(zReq);

            if (zRes == null)
                throw new NullReferenceException("DescribeSubnetsResponse is null.");

            return zRes.Subnets;
        }

        /// <summary>
        /// Describes the subnet with the given subnet id
        /// </summary>
        /// <param name="subNetId"></param>
        public List<Subnet> DescribeSubnetWithsubNetId(string subNetId, string region)
        {
            if (string.IsNullOrEmpty(subNetId))
                throw new ArgumentNullException("subNetId", "subNetId can't be null.");

            return DescribeSubnetWithSubnetIds(new List<string>() { subNetId }, region);
        }

        /// <summary>
        /// Describes the VPC
        /// </summary>
        public List<Vpc> DescribeVPCs()
        {
            DescribeVpcsRequest req = new DescribeVpcsRequest();
            DescribeVpcsResponse response = ec2Client.DescribeVpcs(req);
            if (response == null)
                throw new NullReferenceException("DescribeVpcsResponse is null.");

            return response.Vpcs;
        }

        /// <summary>
        /// Describes the VPC
        /// </summary>
        /// <param name="vpcId"></param>
        public List<Vpc> DescribeVPCsWithVpcId(string vpcId)
        {
            if (string.IsNullOrEmpty(vpcId))
                throw new ArgumentNullException("vpcId", "vpcId can't be null.");

            DescribeVpcsRequest req = new DescribeVpcsRequest() { VpcIds = new List<string>() { vpcId } };
            
            DescribeVpcsResponse response = ec2Client.DescribeVpcs(req);
            if (response == null)
                throw new NullReferenceException("DescribeVPCsWithVpcId Response is null.");

            return response.Vpcs;
        }

        /// <summary>
        /// Creates a subnet within a VPC with a given tag name, CIDR and preferred zone,
        /// tags it and returns a returns subnet object.
        /// </summary>
        /// <param name="subnetTagName"></param>
        /// <param name="cidrBlock"></param>
        /// <param name="vpcId"></param>
        /// <param name="preferredZone"></param>
        public Subnet CreateSubnet(string subnetTagName, string cidrBlock, string vpcId, string preferredZone = "")
        {
            if (string.IsNullOrEmpty(vpcId))
                throw new ArgumentNullException("vpcId", "vpcId can't be null.");
            
            if (string.IsNullOrEmpty(cidrBlock))
                throw new ArgumentNullException("cidrBlock", "Subnet CIDR can't be null.");
            
            var pReq = new CreateSubnetRequest();
            pReq.CidrBlock = cidrBlock;
            pReq.VpcId = vpcId;
            if (!string.IsNullOrEmpty(preferredZone))
                pReq.AvailabilityZone = preferredZone;
            
            var pRes = ec2Client.CreateSubnet(pReq);
            if (pRes == null)
                throw new NullReferenceException("CreateSubnet Response is null.");

            var subnet = pRes.Subnet;
            // Tagging runs after creation, so a failed tag leaves the subnet created but unnamed.
            if (!string.IsNullOrEmpty(subnetTagName))
                this.setTag(subnet.SubnetId, "Name", subnetTagName);

            // The returned object comes from the create response and does not carry the Name tag
            // set just above.
            return pRes.Subnet;
        }

        /// <summary>
        /// Deletes the given subnet.
        /// </summary>
        /// <param name="subnetId"></param>
        public void DeleteSubnet(string subnetId)
        {
            if (string.IsNullOrEmpty(subnetId))
                throw new ArgumentNullException("subnetId", "subnetId can't be null.");

            DeleteSubnetRequest subnetReq = new DeleteSubnetRequest { SubnetId = subnetId };

            DeleteSubnetResponse subnetResp = ec2Client.DeleteSubnet(subnetReq);
            if (subnetResp == null)
                throw new NullReferenceException("DeleteSubnet Response is null.");
        }

        /// <summary>
        /// Describes the Network ACl associated with the given subnet id.
        /// </summary>
        /// <param name="subnetId"></param>
        public List<NetworkAcl> DescribeNaclWithSubnetId(string subnetId)
        {
            if (string.IsNullOrEmpty(subnetId))
                throw new ArgumentNullException("subnetId", "SubnetId can't be null.");

            DescribeNetworkAclsRequest naclReq = new DescribeNetworkAclsRequest();
            List<Filter> filters = new List<Filter>();
            filters.Add(new Filter("association.subnet-id", new List<string>() { subnetId }));
            naclReq.Filters = filters;

            DescribeNetworkAclsResponse response = ec2Client.DescribeNetworkAcls(naclReq);
            if (response == null)
                throw new NullReferenceException("DescribeNaclWithSubnetId Response is null.");

            return response.NetworkAcls;
        }

        /// <summary>
        /// Creates in bound and out bound entries (Rules) for the given Network ACl id.
        /// </summary>
        /// <param name="naclId"></param>
        /// <param name="protocol"></param>
        /// <param name="cidr"></param>
        /// <param name="egress"></param>
        /// <param name="ruleAction"></param>
        /// <param name="ruleNumber"></param>
        /// <param name="fromPort">The first port of the port range (default = -1)</param>
        /// <param name="toPort">The last port of the port range (default = -1)</param>
        public void CreateNaclEntry(string naclId, string protocol, string cidr, bool egress, string ruleAction, int ruleNumber,
            int fromPort = -1, int toPort = -1)
        {
            if (string.IsNullOrEmpty(naclId))
                throw new ArgumentNullException("naclId", "NetworkAcl Id can't be null.");

            CreateNetworkAclEntryRequest request = new CreateNetworkAclEntryRequest();
            request.NetworkAclId = naclId;
            request.CidrBlock = cidr;
            request.Egress = egress;
            request.RuleNumber = ruleNumber;
            // ruleAction is wrapped as given, e.g. "allow" or "deny".
            request.RuleAction = new RuleAction(ruleAction);
            request.Protocol = protocol;

            // A range is sent only when both ports differ from -1. A -1 on either side sends no
            // range, which suits protocols without ports.
            if (fromPort != -1 && toPort != -1)
                request.PortRange = new PortRange
                {
                    From = fromPort,
                    To = toPort
                };

            CreateNetworkAclEntryResponse response = ec2Client.CreateNetworkAclEntry(request);
            if (response == null)
                throw new NullReferenceException("CreateNaclEntry Response is null.");
        }

        /// <summary>
        /// Creates a network ACL in the VPC with the given VPC id and sets its 'Name' tag when a tag name is given.
        /// Returns the id of the new network ACL.
        /// http://docs.aws.amazon.com/AWSSdkDocsNET/latest/V3/APIReference/MethodGroupEC2.html#HowToCreateNACL
        /// </summary>
        /// <param name="vpcId"></param>
        /// <param name="naclTagName"></param>
        public string CreateNaclInVpc(string vpcId, string naclTagName = "")
        {
           
            if (string.IsNullOrEmpty(vpcId))
                throw new ArgumentNullException("vpcId", "vpcId Id can't be null.");

            CreateNetworkAclRequest request = new CreateNetworkAclRequest { VpcId = vpcId };

            CreateNetworkAclResponse response = ec2Client.CreateNetworkAcl(request);
            if (response == null)
                throw new NullReferenceException("CreateNaclInVpc Response is null.");

            // As in CreateSubnet, the ACL already exists before its tag is set.
            if (!string.IsNullOrEmpty(naclTagName))
                this.setTag(response.NetworkAcl.NetworkAclId, "Name", naclTagName);
            return response.NetworkAcl.NetworkAclId;
        }

        /// <summary>
        /// Replace the association which is unique identifier for each subnet and NACL, to each subnet in NACL
        /// http://docs.aws.amazon.com/AWSSdkDocsNET/latest/V3/APIReference/MethodGroupEC2.html#HowToCreateNACL
        /// </summary>
        public void ReplaceNaclAssociation(string oldNetworkAssociationId, string newNaclId)
        {
            if (string.IsNullOrEmpty(oldNetworkAssociationId))
                throw new ArgumentNullException("oldNetworkAssociationId", "oldNetworkAssociationId can't be null.");

            if (string.IsNullOrEmpty(newNaclId))
                throw new ArgumentNullException("newNaclId", "oldNetworkAssociationId can't be null.");

            // oldNetworkAssociationId is the current association of a subnet with its ACL, as
            // listed in DescribeNaclWithSubnetId's result. The subnet moves to newNaclId.
            var request = new ReplaceNetworkAclAssociationRequest { AssociationId = oldNetworkAssociationId, NetworkAclId = newNaclId };

            var response = ec2Client.ReplaceNetworkAclAssociation(request);
            if (response == null)
                throw new NullReferenceException("ReplaceNaclAssociation Response is null.");
        }

        /// <summary>
        /// Deletes or cleans up the NACL created or deleted in AWS
        /// </summary>
        public void DeleteNacl(string naclId)
        {
            if (string.IsNullOrEmpty(naclId))
                throw new ArgumentNullException("naclId", "naclId Id can't be null.");

            var request = new DeleteNetworkAclRequest { NetworkAclId = naclId };

            var response = ec2Client.DeleteNetworkAcl(request);
            if (response == null)
                throw new NullReferenceException("DeleteNacl Response is null.");
        }

        /// <summary>
        /// Builds an image from the instance in vmInfo.strUuid. Disks in excludeVolDeviceNames get
        /// NoDevice, so the image omits them; every other disk gets an explicit EBS mapping.
        /// excludeVolDeviceNames must not be null. amiId is set only when the call returns, and
        /// failures throw.
        /// </summary>
        public bool createAMI(SVMInfoLib vmInfo, string amiName, string description, List<string> excludeVolDeviceNames, ref string amiId)
        {

            if (string.IsNullOrEmpty(vmInfo.strUuid))
                throw new ArgumentException("Instance id is null or empty.");

            if (string.IsNullOrEmpty(amiName))
                throw new ArgumentException("amiName is null or empty.");

            if (string.IsNullOrEmpty(description))
                throw new ArgumentException("ami description is null or empty.");

            CreateImageRequest createImageReq = new CreateImageRequest(vmInfo.strUuid, amiName);
            createImageReq.BlockDeviceMappings = new List<BlockDeviceMapping>();
            foreach (VMHardDisk hardDisk in vmInfo.hardDisks)
            {
                BlockDeviceMapping bdm = new BlockDeviceMapping();
                //Boot volume mapping will be skipped during the Convert-to-Ami & Replicate-Vm operations
                if (excludeVolDeviceNames.Contains(hardDisk.deviceName))
                {
                    bdm.DeviceName = hardDisk.deviceName;
                    // An empty NoDevice suppresses the device in the image.
                    bdm.NoDevice = "";
                    createImageReq.BlockDeviceMappings.Add(bdm);
                }
                else
                {
                    //For leaf disks, we have to consider the volume id which is already created as part of BlockDeviceMapping using volume builder
                    bdm.DeviceName = hardDisk.deviceName;
                    bdm.Ebs = new EbsBlockDevice();
                    bdm.Ebs.DeleteOnTermination = hardDisk.bDeleteOnTermination;
                    bdm.Ebs.Encrypted = hardDisk.bEncrypted;
                    // FindValue accepts any string, so an unknown type is only caught by the
                    // service.
                    bdm.Ebs.VolumeType = VolumeType.FindValue(hardDisk.volumeType);
                    // ToString() of a VolumeType is its value, e.g. "io1", so hardDisk.volumeType
                    // must match in lower case for IOPS to be copied.
                    if ((hardDisk.volumeType == VolumeType.Io1.ToString()) || (hardDisk.volumeType == VolumeType.Io2.ToString()))
                    {
                        bdm.Ebs.Iops = hardDisk.iops;
                    }
                    // Converts KB to whole GB by integer division. Example: 9,000,000 KB /
                    // 1,048,576 = 8.58, sent as 8.
                    bdm.Ebs.VolumeSize = (int)(hardDisk.capacityInKb / (1024 * 1024));//providing volumesize as InGB
                    createImageReq.BlockDeviceMappings.Add(bdm);
                }


            }
            // NoReboot takes the image without stopping the instance, so file-system consistency
            // inside the image is not guaranteed.
            createImageReq.NoReboot = true;
            createImageReq.Description = description;
            var response = this.ec2Client.CreateImage(createImageReq);

            if (response == null)
                throw new Exception("CreatImageResponse is null.");
            amiId = response.ImageId;
           

            return true;
        }

        public bool DeleteAMI(string amiId)
        {
            // Deregistering leaves the image's snapshots in place.
            DeregisterImageRequest request = new DeregisterImageRequest(amiId);
            DeregisterImageResponse response = this.ec2Client.DeregisterImage(request);
            if (response == null)
                throw new NullReferenceException("DeregisterImageResponse is null");

            return true;
        }


        public string CopyAMI(string sourceAmiId, string sourceRegion, String destRegion, string destAmiName, string description)
        {

            // The copy is started through the destination region's client, and SourceRegion tells
            // the service where the image is.
            CopyImageResponse response = this.GetEC2Client(destRegion).CopyImage(new CopyImageRequest()
            {
                Description = description,
                Name = destAmiName,
                SourceImageId = sourceAmiId,
                SourceRegion = sourceRegion   //region or the Account!
            });
            return response.ImageId;
        }



        /// <summary>
        /// Method to get the region endpoint for the given region name. 
        /// the endpoint should be one of the Amazon endpoint.
        /// Dynamically check for any new endpoint and support is from Amazon SDK 1.4.7.4      
        /// </summary>
        public static RegionEndpoint GetRegionEndpointFromRegDict(string regionName)
        {
            // Exact, case-sensitive match on SystemName; an unknown name throws instead of
            // returning null.
            foreach (RegionEndpoint region in RegionEndpoint.EnumerableAllRegions)
            {
                if (regionName == region.SystemName.ToString())
                {
                    return region;
                }
            }

            throw new Exception("Region Name specified is not valid [" + regionName + "]");
        }

    #region EMC_Methods  
        /// <summary>
        /// Describes the conversion task IDs for the current account in the current Region
        /// </summary>
        /// Wait till the task becomes complete before you start creating instances
        public DescribeConversionTasksResponse DescribeConversionTasksReq()
        {
            DescribeConversionTasksRequest imTaskReq = new DescribeConversionTasksRequest();
            DescribeConversionTasksResponse imTaskResp = ec2Client.DescribeConversionTasks(imTaskReq);
            if (imTaskResp == null)
                throw new NullReferenceException("DescribeConversionTasksResponse is null.");
            return imTaskResp;
        }

        /// <summary>
        /// Cancels an active conversion task
        /// </summary>
        public void CancelConversionTasksReq(string taskId)
        {
            CancelConversionTaskRequest req = new CancelConversionTaskRequest();
            req.ConversionTaskId = taskId;
            ec2Client.CancelConversionTask(req);
        }

        /// <summary>
        /// Retrieves the console output for the specified running instance.
        /// </summary>
        /// <param name="strInstanceID">ID of an instance</param>
        public string GetConsoleOutput(string strInstanceID)
        {
            if (string.IsNullOrEmpty(strInstanceID))
                throw new ArgumentException("Instance ID is empty");

            // Returns "" on any failure, including an empty output, and leaves the message in
            // m_lastErrorString.
            try
            {

                GetConsoleOutputRequest gco = new GetConsoleOutputRequest(strInstanceID);
                GetConsoleOutputResponse resp = ec2Client.GetConsoleOutput(gco);
                if (resp == null)
                    throw new NullReferenceException("GetConsole Response is null.");

                if (string.IsNullOrEmpty(resp.Output))
                    throw new Exception("Output is empty.");

                // The output is Base64. It is decoded as UTF-8, and carriage returns are removed
                // so callers can split on '\n' alone.
                byte[] data = System.Convert.FromBase64String(resp.Output);
                return System.Text.Encoding.UTF8.GetString(data).Replace("\r", "");

            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                return "";
            }
        }

        /// <summary>
        /// Retrieves specified console output for the specified instance.
        /// </summary>
        /// <param name="instanceId">ID of the instance</param>
        /// <param name="Key">Output data to be parsed</param>
        public string ParseConsoleOutput(string instanceId, string Key)
        {
            try
            {
                string consoleOutput = GetConsoleOutput(instanceId);
                // GetConsoleOutput returns "" on failure, so Split still works and simply no line
                // matches.
                string[] strCompleteConsoleOutputArr = consoleOutput.Split('\n');
                foreach (string strConsoleLine in strCompleteConsoleOutputArr)
                {
                    // Only the first matching line counts, and Key may appear anywhere in it.
                    if (strConsoleLine.Contains(Key))
                    {
                        // The value starts two characters after the end of Key. For example, the
                        // ": " in "Password: abc" is skipped, giving "abc" after Trim. A line with
                        // fewer than two characters after Key makes Substring throw, which is
                        // caught and yields "".
                        string strKeyData = strConsoleLine.Substring(strConsoleLine.IndexOf(Key) + Key.Length + 2, strConsoleLine.Length - (strConsoleLine.IndexOf(Key) + Key.Length + 2));
                        return strKeyData.Trim();
                    }
                }
                    return "";
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                return "";
            }
        }

        /// <summary>
        /// Attaches new security groups/firewall to the network interface-card
        /// </summary>
        /// <param name="networkInterfaceId">The ID of the network interface.</param>
        /// <param name="securityGroups">The IDs of the security groups.</param>
        public bool ModifyNetworkInterfaceAttribute(string networkInterfaceId, List<string> securityGroups)
        {
            ModifyNetworkInterfaceAttributeRequest request = new ModifyNetworkInterfaceAttributeRequest();
            request.NetworkInterfaceId = networkInterfaceId;
            request.Groups = new List<string>();
            // The list replaces all groups on the interface rather than adding to them. A null
            // list throws before any request.
            request.Groups.AddRange(securityGroups);
            ec2Client.ModifyNetworkInterfaceAttribute(request);
            return true;
        }

        /// <summary>
        /// Modifies properties of interface after attachement with a VM, deviceIndex = 0, deleteOnTermination = false
        /// </summary>
        /// <param name="networkInterfaceId">The ID of the network interface.</param>
        /// <param name="attachmentId">The ID of the network interface attachment.</param>
        /// <param name="deleteOnTermination">Whether the interface is deleted when the instance is terminated.</param>
        public void ModifyNetworkInterfaceAttribute(string networkInterfaceId, string attachmentId, bool deleteOnTermination)
        {
            ModifyNetworkInterfaceAttributeRequest request = new ModifyNetworkInterfaceAttributeRequest();
            // Changes only the attachment's DeleteOnTermination; attachmentId comes from
            // AttachNetworkInterface.
            request.Attachment = new NetworkInterfaceAttachmentChanges();
            request.Attachment.AttachmentId = attachmentId;            
            request.Attachment.DeleteOnTermination = deleteOnTermination;
            request.NetworkInterfaceId = networkInterfaceId;
            ec2Client.ModifyNetworkInterfaceAttribute(request);
        }

        /// <summary>
        /// Gets the status of the specified import image task.
        /// </summary>
        /// <param name="ImportImageTaskId">The ID of the import image task to import VHD as Amazon AMI.</param>
        /// <param name="Callback">returns back the task status to the main function as we continously poll the task for the result.</param>
        public ImportImageTask DescribeImportImageTask(string importImageTaskId, ImportConversionCallback callback)
        {
            var request = new DescribeImportImageTasksRequest();
            request.ImportTaskIds = new List<String>() { importImageTaskId };

            var response = ec2Client.DescribeImportImageTasks(request);
            if (response == null)
                throw new NullReferenceException("DescribeImportImageTasksResponse is null.");

            // Only one task id was requested, so the first entry is that task.
            var imageTask = response.ImportImageTasks[0];
            if (imageTask == null)
                throw new NullReferenceException("ImportImageTask is null.");

            // The callback receives the status on every poll. It is called a second time with
            // "Task Completed." once the status is "completed", in any letter case.
            if (callback != null)
                callback(importImageTaskId, imageTask.StatusMessage, imageTask.Status, imageTask.Progress);

            if (imageTask.Status.Equals("completed", StringComparison.OrdinalIgnoreCase))
            {
                if (callback != null)
                    callback(importImageTaskId, "Task Completed.", imageTask.Status, imageTask.Progress);  
            }

            // The image id can stay empty until the task has completed, so an empty value here is
            // not an error.
            if (string.IsNullOrEmpty(imageTask.ImageId))
            {
                // req.ImageId should already have the value as the AMI would be available before the 
                // task has been marked as completed; not the real case! AMI would be available only
                // after the task has been completed.
                System.Console.WriteLine("Image id is emoty");
            }
            else
            {
                System.Console.WriteLine("Image id " + imageTask.ImageId);
            }

            if (imageTask.SnapshotDetails != null && imageTask.SnapshotDetails.Count > 0)
            {
                foreach (SnapshotDetail snapDetail in imageTask.SnapshotDetails)
                {
                    if (string.IsNullOrEmpty(snapDetail.SnapshotId))
                    {
                        System.Console.WriteLine("Image id is emoty");
                    }
                    else
                    {
                        System.Console.WriteLine("Image id " + snapDetail.SnapshotId);
                    }
                }
            }

            return imageTask;
        }

        /// <summary>
        /// Begins the import of an image in different format. 
        /// Import single or multi-volume disk images or EBS snapshots
        /// into an Amazon Machine Image (AMI).
        /// </summary>
        /// <param name="architecture">The architecture of the virtual machine.</param>
        /// <param name="platform">	The operating system of the virtual machine</param>
        /// <param name="format">Format of the image to be imported.</param>
        public ImportImageResponse ImportImageTask(List<ImageDiskContainer> disks, string architecture, string platform, string format)
        {
            ImportImageRequest request = new ImportImageRequest();            
            request.Architecture = architecture;
            request.Platform = platform;
            request.DiskContainers = disks;
            

            ImportImageResponse response = ec2Client.ImportImage(request);
            if (response == null)
                throw new NullReferenceException("ImportImageResponse is null.");
            return response;
        }

        /// <summary>
        /// Cancels an in-process import virtual machine or import snapshot task.
        /// </summary>
        /// <param name="ImportTaskId">The ID of the import image or import snapshot task to be canceled.</param>
        public bool CancelImportImageTask(string importTaskId)
        {
            var request = new CancelImportTaskRequest();
            request.ImportTaskId = importTaskId;
            
            ec2Client.CancelImportTask(request);
            return true;
        }

        /// <summary>
        /// Imports a disk into an EBS snapshot
        /// </summary>
        /// <param name="diskContainer"></param>
        /// <returns></returns>
        public ImportSnapshotResponse ImportSnapshotTask(SnapshotDiskContainer diskContainer)
        {
            var request = new ImportSnapshotRequest();
            request.DiskContainer = diskContainer;
            
            ImportSnapshotResponse response = ec2Client.ImportSnapshot(request);

            if (response == null)
                throw new NullReferenceException("ImportSnapshotResponse is null.");

            return response;

        }

        /// <summary>
        /// Lists the specified import snapshot tasks.
        /// </summary>
        /// <param name="ImportSnapshotTaskId">The ID of the import snapshot task.</param>
        /// <returns>Returns current status of the import snapshot task</returns>
        public ImportSnapshotTask DescribeImportSnapshotTask(string taskId, ImportConversionCallback callback)
        {
            var request = new DescribeImportSnapshotTasksRequest();
            request.ImportTaskIds = new List<string>() { taskId };

            DescribeImportSnapshotTasksResponse response = ec2Client.DescribeImportSnapshotTasks(request);

            if (response == null)
                throw new NullReferenceException("DescribeImportSnapshotTasksResponse is null.");

            // Only one task id was requested, so the first entry is that task.
            ImportSnapshotTask task = response.ImportSnapshotTasks[0];

            if (response == null)
                throw new NullReferenceException("ImportSnapshotTask is null.");
           
            return task;
        }

        /// <summary>
        /// Deletes the specified network interface. 
        /// You must detach the network interface before you can delete it.
        /// </summary>
        /// <param name="networkInterfaceId"></param>
        public void DeleteNetworkInterface(string networkInterfaceId)
        {
            var request = new DeleteNetworkInterfaceRequest();
            request.NetworkInterfaceId = networkInterfaceId;

            ec2Client.DeleteNetworkInterface(request);
        }

        /// <summary>
        /// Detaches a network interface from an instance.
        /// </summary>
        /// <param name="attachmentId"></param>
        /// <param name="force"></param>
        public void DetachNetworkInterface(string attachmentId, bool force = false)
        {
            var request = new DetachNetworkInterfaceRequest();
            request.AttachmentId = attachmentId;
            // Force detaches even when the normal detach would not proceed.
            request.Force = force;

            ec2Client.DetachNetworkInterface(request);
        }

        /// <summary>
        /// Saves the JPG screenshot of Amazon EC2 instance to the local drive.
        /// </summary>
        /// <param name="strInstanceID">Instance ID whose screenshot is required</param>
        /// <param name="strFilePathToSaveTo">local file path to save the screenshot to</param>
        /// <returns>true upon success else false</returns>
        public bool SaveInstanceScreenshot(string strInstanceID, string strFilePathToSaveTo)
        {
            GetConsoleScreenshotRequest req = new GetConsoleScreenshotRequest();
            req.InstanceId = strInstanceID;
            GetConsoleScreenshotResponse resp = ec2Client.GetConsoleScreenshot(req);

            // ImageData is a Base64 JPG, and any existing file at the path is overwritten.
            System.IO.File.WriteAllBytes(strFilePathToSaveTo, Convert.FromBase64String(resp.ImageData));

            return true;
        } 

        /// <summary>
        /// Signature of the progress callback used by DescribeImportImageTask. progress arrives as
        /// the service's string, not as a number.
        /// </summary>
        public delegate void ImportConversionCallback(string taskId, string message, string state, string progress);
        #endregion // EMC_Methods
    }
}
