/*
 * Keeps one AWS Systems Manager client per configured region and wraps document listing, command
 * sending, command status and cancellation, and managed-instance checks. connect builds a client
 * for every region in the constructor's list, applies any proxy set earlier by setProxy, and
 * stores each client by region SystemName; SetServiceURL picks a current client from that
 * dictionary. Every operation takes a region and resolves its client through GetSSMClient, which
 * first passes the name through GetRegionEndPoint. The operations catch exceptions, log them and
 * report failure with a false or null return, and some also fill an error message.
 * CanInstanceRunCommands builds on DescribeInstanceInformation and records its message in
 * m_lastErrorString.
 */
using System;
using System.Collections.Generic;
using Amazon.Runtime;
using Amazon.SimpleSystemsManagement;
using Amazon.SimpleSystemsManagement.Model;
using CVVSWrapperLibManaged;

namespace AmazonSDKWrapper
{
    public class AmazonSDKWrapperSSMClient
    {
        /// <summary>
        /// Regions for which connect builds a client.
        /// </summary>
        List<Amazon.RegionEndpoint> m_allRegionEndPoints = null;
        /// <summary>
        /// Maps region SystemName to client. Every operation fetches its client from here, so a
        /// call before connect throws KeyNotFoundException, which the operation catches and reports
        /// as a failure.
        /// </summary>
        Dictionary<string, IAmazonSimpleSystemsManagement> m_SSMClients = new Dictionary<string, IAmazonSimpleSystemsManagement>();
        /// <summary>
        /// Current client, set by SetServiceURL and returned by the parameterless GetSSMClient; the
        /// operations in this class do not use it.
        /// </summary>
        IAmazonSimpleSystemsManagement m_SSMClient = null;
        AWSCredentials m_credentials = null;
        EvDebugWrapper m_logger = null;
        string m_proxyHost = null;
        /// <summary>
        /// Zero leaves the proxy port unset on each config.
        /// </summary>
        int m_ProxyPort = 0;
        string m_proxyUserName = null;
        string m_proxyPassword = null;
        /// <summary>
        /// Written by CanInstanceRunCommands; it is empty when the last check raised no error.
        /// </summary>
        public string m_lastErrorString = "";


        public AmazonSDKWrapperSSMClient(AWSCredentials credentials, List<Amazon.RegionEndpoint> regionEndPointList, EvDebugWrapper logger)
        {
            m_allRegionEndPoints = regionEndPointList;
            m_logger = logger;
            m_credentials = credentials;
        }

        public bool SetServiceURL(string regionName)
        {
            // The name can be rewritten through the ref parameter before the lookup.
            AmazonConnection.GetRegionEndPoint(ref regionName);
            // An unknown region returns false and keeps the previous current client.
            if (!m_SSMClients.ContainsKey(regionName))
                return false;

            m_SSMClient = m_SSMClients[regionName];
            return true;
        }

        public bool connect()
        {
            // The proxy fields are read here, so setProxy must be called before connect to take
            // effect; a later setProxy only changes the fields.
            foreach (Amazon.RegionEndpoint endPoint in m_allRegionEndPoints)
            {
                var config = new AmazonSimpleSystemsManagementConfig();
                config.RegionEndpoint = endPoint;
                if (!string.IsNullOrEmpty(m_proxyHost))
                {
                    config.ProxyHost = m_proxyHost;
                    if (!string.IsNullOrEmpty(m_proxyUserName) && !string.IsNullOrEmpty(m_proxyPassword))
                        config.ProxyCredentials = new System.Net.NetworkCredential(m_proxyUserName, m_proxyPassword);
                    if (m_ProxyPort != 0)
                        config.ProxyPort = m_ProxyPort;
                }
                IAmazonSimpleSystemsManagement client = null;
                if (m_credentials == null)
                {
                    client = new AmazonSimpleSystemsManagementClient(config);
                }
                else
                {
                    client = new AmazonSimpleSystemsManagementClient(m_credentials, config);
                }

                // A second connect replaces the stored client for each listed region.
                m_SSMClients[endPoint.SystemName.ToString()] = client;
            }
            return true;
        }
        public void setProxy(string proxyHost, int proxyPort, String proxyUserName, String proxyPassword)
        {
            m_proxyHost = proxyHost;
            m_ProxyPort = proxyPort;
            m_proxyUserName = proxyUserName;
            m_proxyPassword = proxyPassword;
        }

        public IAmazonSimpleSystemsManagement GetSSMClient(string regionName)
        {
            // The name goes through GetRegionEndPoint before the lookup. A region with no client
            // throws KeyNotFoundException.
            AmazonConnection.GetRegionEndPoint(ref regionName);
            return m_SSMClients[regionName];
        }
        public IAmazonSimpleSystemsManagement GetSSMClient()
        {
            return m_SSMClient;
        }

        public bool listDocuments(string region, Dictionary<string, string> documentFilterDict, Dictionary<string,List<string>> filterDict, 
                                  ref List<DocumentIdentifier> docs)
        {
            String fname = "AmazonSDKWrapperSSMClient::listDocuments";
            try
            {
                var request = new ListDocumentsRequest();
                // Each entry becomes a DocumentFilter whose key is converted from the string to
                // DocumentFilterKey. A null dictionary sends no filter list.
                if (documentFilterDict != null)
                {
                    List<DocumentFilter> documentFilterList = new List<DocumentFilter>();
                    foreach (KeyValuePair<string, string> entry in documentFilterDict)
                    {
                        documentFilterList.Add(new DocumentFilter((DocumentFilterKey)entry.Key, entry.Value));
                    }
                    request.DocumentFilterList = documentFilterList;
                }
                // Each pair becomes one DocumentKeyValuesFilter holding the key and its list of
                // values, so {"Owner": ["Self"]} gives a single filter.
                if (filterDict != null)
                {
                    List <DocumentKeyValuesFilter> dmfilter = new List<DocumentKeyValuesFilter>();
                    foreach (var pair in filterDict)
                    {
                        DocumentKeyValuesFilter dp = new DocumentKeyValuesFilter();
                        dp.Key = pair.Key;
                        dp.Values = pair.Value;
                        dmfilter.Add(dp);
                    }
                    request.Filters = dmfilter;
                }
                // Only the identifiers from this one response are returned; its NextToken is not
                // followed.
                docs = GetSSMClient(region).ListDocuments(request).DocumentIdentifiers;
                return true;
            }
            catch (Exception e)
            {
                // Any failure, including a region with no client, is logged and leaves docs
                // unchanged.
                m_logger.Error(fname, "{0}", e.ToString());
                return false;
            }
        }

        public bool DescribeDocument(string documentName, string region, ref DocumentDescription doc)
        {
            String fname = "AmazonSDKWrapperSSMClient::DescribeDocument";
            try
            {
                var request = new DescribeDocumentRequest();
                request.Name = documentName;
                var response = GetSSMClient(region).DescribeDocument(request);
                // doc is assigned only on success; on failure the caller's value is kept.
                doc = response.Document;
                return true;
            }
            catch (Exception e)
            {
                m_logger.Error(fname, "{0}", e.ToString());
                return false;
            }

        }

        public bool sendCommand(string region, string outputS3Bucket, string outputBucketPrefix, string document, string instanceId,
                                Dictionary<string, List <string>> paramValues, ref string commandId, ref string errorMsg)
        {
            String fname = "AmazonSDKWrapperSSMClient::sendCommand";
            try
            {
                var request = new SendCommandRequest();
                request.DocumentName = document;
                // The command targets exactly one instance.
                var instanceIdsList = new List<string>();
                instanceIdsList.Add(instanceId);
                request.InstanceIds = instanceIdsList;
                if (!string.IsNullOrEmpty(outputS3Bucket))
                    request.OutputS3BucketName = outputS3Bucket;
                // The prefix gets "/RunCommandDir" appended, so "jobs/42" becomes
                // "jobs/42/RunCommandDir". An empty bucket or prefix leaves that setting off the
                // request.
                if (!string.IsNullOrEmpty(outputBucketPrefix))
                    request.OutputS3KeyPrefix = outputBucketPrefix + "/" + ("RunCommandDir");
                if (paramValues != null)
                    request.Parameters = paramValues;

                var response = GetSSMClient(region).SendCommand(request);
                // commandId is filled before the status check, so a non-OK status still returns
                // the id, together with false and the status text in errorMsg.
                commandId = response.Command.CommandId;
                if (response.HttpStatusCode != System.Net.HttpStatusCode.OK)
                {
                    errorMsg = "Http status returned " + response.HttpStatusCode.ToString();
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                m_logger.Error(fname, "{0}", e.ToString());
                // errorMsg gets only the exception message; the full exception text goes to the
                // log.
                errorMsg = e.Message;
                return false;
            }
        }
        public bool DescribeCommand(string region, string commandId, ref Command command)
        {
            String fname = "AmazonSDKWrapperSSMClient::DescribeCommand";
            try
            {
                // Lists commands filtered by this id and takes the first. An empty result throws
                // ArgumentOutOfRangeException, which the catch turns into false.
                var response = GetSSMClient(region).ListCommands(commandId);
                command = response.Commands[0];
                return true;
            }
            catch (Exception e)
            {
                m_logger.Error(fname, "{0}", e.ToString());
                return false;
            }
        }
        public bool CancelCommand(string region, string commandId, ref string errorMsg)
        {
            String fname = "AmazonSDKWrapperSSMClient::CancelCommand";
            try
            {
                // Cancels by command id alone. A non-OK status is reported as false, with the
                // status in errorMsg.
                var response = GetSSMClient(region).CancelCommand(commandId);
                if (response.HttpStatusCode != System.Net.HttpStatusCode.OK)
                {
                    errorMsg = "Http status returned " + response.HttpStatusCode.ToString();
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                m_logger.Error(fname, "{0}", e.ToString());
                errorMsg = e.Message;
                return false;
            }
        }

        public List<InstanceInformation> DescribeInstanceInformation(string region, string instanceId, ref string errMsg)
        {
            String fname = "AmazonSDKWrapperSSMClient::DescribeInstanceInformation";
            try
            {
                var request = new DescribeInstanceInformationRequest();
                // A single filter on key "InstanceIds" holding just this instance restricts the
                // listing to records for that instance.
                var ssmfilter = new InstanceInformationStringFilter();
                ssmfilter.Key = "InstanceIds";
                ssmfilter.Values = new List<string>() { instanceId };
                request.Filters.Add(ssmfilter);
                var response = GetSSMClient(region).DescribeInstanceInformation(request);
                // Null means the request failed and errMsg is set. An empty list means the request
                // succeeded but found no record for the instance.
                if (response.HttpStatusCode != System.Net.HttpStatusCode.OK)
                {
                    errMsg = "Http status returned " + response.HttpStatusCode.ToString();
                    return null;
                }
                return response.InstanceInformationList;
            }
            catch (Exception e)
            {
                m_logger.Error(fname, "{0}", e.ToString());
                errMsg = e.Message;
                return null;
            }
        }

        /// <summary>
        /// An instance counts as able to run commands when the listing returns at least one record
        /// for it. Failures and empty listings both give false; m_lastErrorString carries the
        /// message for a failure and stays empty for an empty listing.
        /// </summary>
        public bool CanInstanceRunCommands(string region, string instanceId)
        {

            //Describe Instance Information
            string errMsg = "";
            List<InstanceInformation> instInfoList = DescribeInstanceInformation(region, instanceId, ref errMsg);
            m_lastErrorString = errMsg;
            if ((instInfoList == null) || (instInfoList.Count == 0) )
                return false;
            return true;
        }
    }
}
