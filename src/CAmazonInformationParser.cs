/*
 * Turns AWS instance listings in JSON into SInstanceTypeInfoLib entries (type name, vCPU count,
 * memory in MB) for one region. It accepts two input shapes: a full document that LoadInformation
 * stores in m_jObject for GetInstanceTypePerRegion, and a flat array that
 * LoadInformationFromCompressedJson stores in m_jArray for
 * GetInstanceTypePerRegionFromCompressedJson. The matching load must succeed first, otherwise the
 * getter returns false. Both getters append to the caller's list, skip type names already present,
 * convert memory text through GetMemoryValue, and on any exception log it, keep its message for
 * GetLastErrorString and return false.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AmazonSDKWrapper
{
    internal class CAmazonInformationParser
    {
        JObject m_jObject;
        JArray m_jArray;
        CVVSWrapperLibManaged.EvDebugWrapper m_logger;

        const string AWS_PRODUCT = "products";
        const string AWS_PRODUCT_FAMILY = "productFamily";
        const string AWS_ATTRIBUTES = "attributes";
        const string AWS_LOCATION_TYPE = "locationType";
        const string AWS_LOCATION = "location";
        const string AWS_INSTANCE_TYPE = "instanceType";
        // For compressed aws json
        const string AWS_TYPE = "type";
        const string AWS_CPU = "vcpu";
        const string AWS_MEMORY = "memory";
        const string AWS_RAM = "RAM";        

        /// <summary>
        /// Only the two getters' catch blocks write this, so a failed load leaves it holding
        /// whatever earlier error it had.
        /// </summary>
        string m_lastErrorString;

        public CAmazonInformationParser(CVVSWrapperLibManaged.EvDebugWrapper logger)
        {
            this.m_logger = logger;
        }

        public String GetLastErrorString()
        {
            return m_lastErrorString;
        }

        public bool LoadInformation(String awsInfo)
        {
            String dbg = "AmazonInformationParser::LoadInformation";
            try
            {
                // m_jObject is only replaced when parsing succeeds, so after a failure the
                // previously loaded document stays in use.
                m_jObject = JObject.Parse(awsInfo);
                return true;
            }
            catch (Exception e)
            {
                m_logger.Debug(dbg, "Failed to load AWS information, Exception - {0}", e.ToString());
                return false;
            }
        }

        public bool LoadInformationFromCompressedJson(String awsInfo)
        {
            String dbg = "AmazonInformationParser::LoadInformation";
            try
            {
                // As with LoadInformation, a parse failure leaves the earlier m_jArray in place
                // and returns false.
                m_jArray = JArray.Parse(awsInfo);
                return true;
            }
            catch (Exception e)
            {
                m_logger.Debug(dbg, "Failed to load AWS information, Exception - {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Each array element must have top-level location, vcpu, RAM and type values. If any is
        /// missing, SelectToken yields null and ToString throws, which ends the whole call with
        /// false while entries added before it stay in the list.
        /// </summary>
        public bool GetInstanceTypePerRegionFromCompressedJson(String regionName, ref List<SInstanceTypeInfoLib> instanceInfo)
        {
            String dbg = "AmazonInformationParser::GetInstanceTypePerRegion";

            try
            {
                if (m_jArray == null) { return false; }
                // The list is passed by ref, so the caller receives the new list created here.
                if(instanceInfo == null) { instanceInfo = new List<SInstanceTypeInfoLib>(); }

                foreach (JToken instanceInformation in m_jArray.Children())
                {
                    String location = instanceInformation.SelectToken(AWS_LOCATION).ToString();
                    if (location != regionName)
                    {
                        continue;
                    }

                    String cpu = instanceInformation.SelectToken(AWS_CPU).ToString();
                    String ram = instanceInformation.SelectToken(AWS_RAM).ToString();
                    String type = instanceInformation.SelectToken(AWS_TYPE).ToString();

                    SInstanceTypeInfoLib info = new SInstanceTypeInfoLib();
                    info.uuid = info.name = type;
                    // The probe carries only the name and uuid, so the comparer decides duplicates
                    // on the type string. This is checked against everything in the list,
                    // including entries the caller passed in, so the first occurrence of a type
                    // wins.
                    if (!instanceInfo.Contains(info, new SInstancetypeInfoLibEqualityComparer()))
                    {
                        SInstanceTypeInfoLib newInfo = new SInstanceTypeInfoLib();
                        newInfo.name = type;
                        newInfo.uuid = type;
                        // The vCPU text must be an integer. "4" gives 4, while "2.5" throws
                        // FormatException and the call returns false.
                        newInfo.noOfCpu = (int)Convert.ToInt64(cpu);
                        newInfo.memoryInMB = GetMemoryValue(ram);
                        instanceInfo.Add(newInfo);
                        m_logger.DebugLvl(dbg, 2, "Adding Instance type {0} [{1}/{2} RAM] [{3}/{4} CPU]", newInfo.name,
                            newInfo.memoryInMB, ram, newInfo.noOfCpu, cpu);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                m_logger.Debug(dbg, "Failed to load AWS information, Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        public bool GetInstanceTypePerRegion(String regionName, ref List<SInstanceTypeInfoLib> instanceInfo)
        {
            String dbg = "AmazonInformationParser::GetInstanceTypePerRegion";

            try
            {
                if (m_jObject == null) { return false; }
                if(instanceInfo == null) { instanceInfo = new List<SInstanceTypeInfoLib>(); }

                List<String> regionsList = new List<String>();
                
                // The "products" value is an object whose children are properties, so the second
                // Children() below yields each property's value, which is the product body itself.
                JEnumerable<JToken> productList = m_jObject[AWS_PRODUCT].Children();

                foreach(JToken product in productList.Children())
                {
                    // The null-conditional keeps products with no productFamily from throwing;
                    // they fail the check below and are skipped.
                    String productFamily = product.SelectToken(AWS_PRODUCT_FAMILY)?.ToString();

                    if(productFamily != null && productFamily == "Compute Instance")
                    {
                        // A Compute Instance product with no attributes or no location throws here
                        // and aborts the whole call.
                        String location = product.SelectToken(AWS_ATTRIBUTES).SelectToken(AWS_LOCATION).ToString();
                        if (location != null)
                        {
                            if (!(regionsList.Contains(location)))
                            {
                                regionsList.Add(location);
                            }                            
                        }

                        // Only products whose location text exactly equals regionName, including
                        // case, contribute entries.
                        if (location != null && location == regionName)
                        {
                            var instanceType = product.SelectToken(AWS_ATTRIBUTES).SelectToken(AWS_INSTANCE_TYPE).ToString();
                            var cpu = product.SelectToken(AWS_ATTRIBUTES).SelectToken(AWS_CPU).ToString();
                            var memory = product.SelectToken(AWS_ATTRIBUTES).SelectToken(AWS_MEMORY).ToString();

                            SInstanceTypeInfoLib info = new SInstanceTypeInfoLib();
                            info.uuid = info.name = instanceType.ToString();
                            if (!instanceInfo.Contains(info, new SInstancetypeInfoLibEqualityComparer()))
                            {
                                SInstanceTypeInfoLib newInfo = new SInstanceTypeInfoLib();
                                newInfo.name = instanceType;
                                newInfo.uuid = instanceType;
                                newInfo.noOfCpu = (int)Convert.ToInt64(cpu);
                                newInfo.memoryInMB = GetMemoryValue(memory);
                                instanceInfo.Add(newInfo);
                                m_logger.DebugLvl(dbg, 2, "Adding Instance type {0} [{1}/{2} RAM] [{3}/{4} CPU]", newInfo.name,
                                    newInfo.memoryInMB, memory, newInfo.noOfCpu, cpu);
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                m_logger.Debug(dbg, "Failed to load AWS information, Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        /// <summary>
        /// This method has no catch block. Invalid JSON, or a missing "marketplaceCodes" array
        /// (null after the cast, then iterated), throws to the caller. Each element is added as its
        /// ToString text.
        /// </summary>
        public List<String> GetMarketPlaceCodesFromMarketPlaceProductCodeJson(String json)
        {
            List<String> codes = new List<string>();

            JObject jObject = JObject.Parse(json);
            JArray jArray = (JArray)jObject.GetValue("marketplaceCodes");
            foreach(var value in jArray)
            {
                codes.Add(value.ToString());
            }
            return codes;
        }

        /// <summary>
        /// Text counts as JSON only if it is wrapped in braces or brackets and then parses. Scalars
        /// such as "5" and text with surrounding whitespace return false without being parsed. Only
        /// JsonReaderException is caught, so a null argument throws.
        /// </summary>
        public bool IsValidJsonString(String json)
        {
            bool isValidJson = true;
            try
            {
                if (json.StartsWith("{") && json.EndsWith("}")) //For object
                {
                    JObject jObject = JObject.Parse(json);
                }
                else if (json.StartsWith("[") && json.EndsWith("]")) //For array
                {
                    JArray jArray = JArray.Parse(json);
                }
                else
                {
                    isValidJson = false;
                }
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                isValidJson = false;
            }
            return isValidJson;
        }

        /// <summary>
        /// Treats the text as a gibibyte count. It removes commas, spaces and the letters G, i and
        /// B in either case, parses the remainder as an invariant decimal, and multiplies by 1024.
        /// Any failure is logged and returns 0.
        /// </summary>
        int GetMemoryValue(String memory)
        {
            String dbg = "AmazonInformationParser::GetMemoryValue";
            int memoryInMB = 0;

            // Removing the comma drops thousands separators, so "1,952 GiB" becomes "1952". The
            // decimal point is kept, so "0.5 GiB" stays "0.5".
            char[] toSkip = { ',', ' ', 'G', 'g', 'i', 'I', 'B', 'b' };
            try
            {
                String str = "";
                foreach (char c in memory)
                {
                    if (!toSkip.Contains(c))
                        str += c.ToString();
                }
                // "1952" gives 1952 × 1024 = 1998848. "0.613" gives 627.712, which the cast
                // truncates to 627. A unit such as "512 MiB" leaves the "M" behind, so the
                // conversion throws and the method returns 0.
                memoryInMB = (int)(Convert.ToDecimal(str, CultureInfo.InvariantCulture) * 1024);
            }
            catch (Exception e)
            {
                m_logger.Debug(dbg, "Exception - {0}", e.ToString());
            }
            return memoryInMB;
        }
    }
}
