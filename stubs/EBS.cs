// Stands in for the NuGet package AWSSDK.EBS (EBS direct APIs, 2019-11-02), which is not served here.
// Only the types and members that AmazonSDKWrapperBlockSnapshotClient calls, and the result members read from
// them, with v3 shapes (plain int/long, lists never null). The work (signing, retries, proxy, endpoint from
// AWS_ENDPOINT_URL, errors) is done by AWSSDK.Core 4; this file only maps the rest-json wire format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using Amazon.EBS.Model;
using Amazon.Runtime;
using Amazon.Runtime.Credentials.Internal;
using Amazon.Runtime.Endpoints;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Auth;
using Amazon.Runtime.Internal.Transform;
using Amazon.Runtime.Internal.Util;
using Amazon.Util.Internal;

namespace Amazon.EBS
{
    public class AmazonEBSConfig : ClientConfig
    {
        static readonly string UserAgentString = InternalSDKUtils.BuildUserAgentString("EBS", "4.0.0.0");

        public AmazonEBSConfig()
            : base(new DefaultConfigurationProvider(new IDefaultConfiguration[] { new DefaultConfiguration {
                Name = DefaultConfigurationMode.Standard, RetryMode = RequestRetryMode.Standard,
                S3UsEast1RegionalEndpoint = S3UsEast1RegionalEndpointValue.Regional } }))
        {
            ServiceId = "EBS";
            AuthenticationServiceName = "ebs";
        }

        public override string RegionEndpointServiceName => "ebs";
        public override string ServiceVersion => "2019-11-02";
        public override string UserAgent => UserAgentString;

        /// <summary>
        /// The parameters are ignored and the endpoint comes from ServiceURL or the region, with
        /// us-east-1 when no region is set; the real config resolves it through the service's
        /// endpoint rules, which also cover FIPS and dual-stack.
        /// </summary>
        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters)
        {
            var region = RegionEndpoint ?? RegionEndpoint.USEast1;
            return new Endpoint(ServiceURL ?? $"https://ebs.{region.SystemName}.{region.PartitionDnsSuffix ?? "amazonaws.com"}");
        }
    }

    public class AmazonEBSClient : AmazonServiceClient
    {
        public AmazonEBSClient(AmazonEBSConfig config) : base(config) { }
        public AmazonEBSClient(AWSCredentials credentials, AmazonEBSConfig config) : base(credentials, config) { }

        sealed class AuthResolver : BaseAuthResolverHandler
        {
            protected override List<IAuthSchemeOption> ResolveAuthOptions(IExecutionContext executionContext) => AuthSchemeOption.DEFAULT_SIGV4;
        }

        protected override void CustomizeRuntimePipeline(RuntimePipeline pipeline)
        {
            pipeline.AddHandlerBefore<EndpointResolver>(new AuthResolver());
        }

        TResponse Call<TRequest, TResponse>(TRequest request, Func<TRequest, IRequest> marshall, Func<JsonUnmarshallerContext, TResponse> unmarshall, bool streaming = false)
            where TRequest : AmazonWebServiceRequest where TResponse : AmazonWebServiceResponse
            => Invoke<TResponse>(request, new InvokeOptions
            {
                RequestMarshaller = new Wire.Marshaller(r => marshall((TRequest)r)),
                ResponseUnmarshaller = new Wire.Unmarshaller(unmarshall, streaming),
            });

        public ListSnapshotBlocksResponse ListSnapshotBlocks(ListSnapshotBlocksRequest request) => Call(request, r =>
        {
            // Only the snapshot id and page token are sent; the real request also has MaxResults
            // and StartingBlockIndex, which this stub lacks, and the real response also gives
            // ExpiryTime.
            var q = Wire.Request(r, "GET", "/snapshots/{snapshotId}/blocks", "{snapshotId}", r.SnapshotId, "SnapshotId");
            if (r.NextToken != null) q.Parameters["pageToken"] = r.NextToken;
            return q;
        }, c =>
        {
            var j = Wire.Json(c);
            var resp = new ListSnapshotBlocksResponse { BlockSize = (int)Wire.Long(j, "BlockSize"), VolumeSize = Wire.Long(j, "VolumeSize"), NextToken = Wire.Str(j, "NextToken") };
            foreach (var b in Wire.Items(j, "Blocks"))
                resp.Blocks.Add(new Block { BlockIndex = (int)Wire.Long(b, "BlockIndex"), BlockToken = Wire.Str(b, "BlockToken") });
            return resp;
        });

        public ListChangedBlocksResponse ListChangedBlocks(ListChangedBlocksRequest request) => Call(request, r =>
        {
            // As with ListSnapshotBlocks, the real request's MaxResults and StartingBlockIndex are
            // absent here.
            var q = Wire.Request(r, "GET", "/snapshots/{secondSnapshotId}/changedblocks", "{secondSnapshotId}", r.SecondSnapshotId, "SecondSnapshotId");
            if (r.FirstSnapshotId != null) q.Parameters["firstSnapshotId"] = r.FirstSnapshotId;
            if (r.NextToken != null) q.Parameters["pageToken"] = r.NextToken;
            return q;
        }, c =>
        {
            var j = Wire.Json(c);
            var resp = new ListChangedBlocksResponse { BlockSize = (int)Wire.Long(j, "BlockSize"), VolumeSize = Wire.Long(j, "VolumeSize"), NextToken = Wire.Str(j, "NextToken") };
            foreach (var b in Wire.Items(j, "ChangedBlocks"))
                resp.ChangedBlocks.Add(new ChangedBlock { BlockIndex = (int)Wire.Long(b, "BlockIndex"), FirstBlockToken = Wire.Str(b, "FirstBlockToken"), SecondBlockToken = Wire.Str(b, "SecondBlockToken") });
            return resp;
        });

        /// <summary>
        /// The real response also fills DataLength, Checksum and ChecksumAlgorithm from the
        /// x-amz-Data-Length, x-amz-Checksum and x-amz-Checksum-Algorithm headers; this stub
        /// returns only BlockData.
        /// </summary>
        public GetSnapshotBlockResponse GetSnapshotBlock(GetSnapshotBlockRequest request) => Call(request, r =>
        {
            var q = Wire.Request(r, "GET", "/snapshots/{snapshotId}/blocks/{blockIndex}", "{snapshotId}", r.SnapshotId, "SnapshotId");
            q.AddPathResource("{blockIndex}", StringUtils.FromInt(r.BlockIndex));
            if (r.BlockToken == null) throw new AmazonEBSException("Request object does not have required field BlockToken set");
            q.Parameters["blockToken"] = r.BlockToken;
            return q;
        }, c => new GetSnapshotBlockResponse
        {
            BlockData = c.Stream,
        }, streaming: true);

        public StartSnapshotResponse StartSnapshot(StartSnapshotRequest request) => Call(request, r =>
        {
            // Only VolumeSize and a generated ClientToken are sent: the real request's
            // ParentSnapshotId, Tags, Description, Encrypted, KmsKeyArn and Timeout, and a
            // caller-set ClientToken, do not exist in this stub.
            var q = Wire.Request(r, "POST", "/snapshots", null, null, null);
            // ClientToken is an idempotency token: the SDK fills it when the caller does not.
            q.Content = Encoding.UTF8.GetBytes("{\"ClientToken\":\"" + Guid.NewGuid() + "\",\"VolumeSize\":" + r.VolumeSize.ToString(CultureInfo.InvariantCulture) + "}");
            return q;
        }, c =>
        {
            var j = Wire.Json(c);
            // The real response also carries fields such as Status, BlockSize, VolumeSize,
            // StartTime and OwnerId; this stub reads SnapshotId only.
            return new StartSnapshotResponse
            {
                SnapshotId = Wire.Str(j, "SnapshotId"),
            };
        });

        /// <summary>
        /// The real request also has a Progress header and the real response returns Checksum and
        /// ChecksumAlgorithm; this stub sends no Progress and discards the response body and
        /// headers.
        /// </summary>
        public PutSnapshotBlockResponse PutSnapshotBlock(PutSnapshotBlockRequest request) => Call(request, r =>
        {
            var q = Wire.Request(r, "PUT", "/snapshots/{snapshotId}/blocks/{blockIndex}", "{snapshotId}", r.SnapshotId, "SnapshotId");
            q.AddPathResource("{blockIndex}", StringUtils.FromInt(r.BlockIndex));
            q.ContentStream = r.BlockData ?? new MemoryStream();
            q.Headers["Content-Length"] = q.ContentStream.Length.ToString(CultureInfo.InvariantCulture);
            q.Headers["Content-Type"] = "binary/octet-stream";
            q.PrecomputedContentSha256 = "UNSIGNED-PAYLOAD"; // authtype v4-unsigned-body (DisablePayloadSigning would demand HTTPS)
            q.Headers["x-amz-Data-Length"] = StringUtils.FromInt(r.DataLength);
            if (r.Checksum != null) q.Headers["x-amz-Checksum"] = r.Checksum;
            if (r.ChecksumAlgorithm != null) q.Headers["x-amz-Checksum-Algorithm"] = r.ChecksumAlgorithm.Value;
            return q;
        }, c => { Wire.Drain(c); return new PutSnapshotBlockResponse(); });

        /// <summary>
        /// The real request can also send Checksum, ChecksumAlgorithm and ChecksumAggregationMethod
        /// headers, and the real response gives Status; here only the count is sent and nothing is
        /// read back.
        /// </summary>
        public CompleteSnapshotResponse CompleteSnapshot(CompleteSnapshotRequest request) => Call(request, r =>
        {
            var q = Wire.Request(r, "POST", "/snapshots/completion/{snapshotId}", "{snapshotId}", r.SnapshotId, "SnapshotId");
            q.Headers["x-amz-ChangedBlocksCount"] = StringUtils.FromInt(r.ChangedBlocksCount);
            return q;
        }, c =>
        {
            Wire.Drain(c);
            return new CompleteSnapshotResponse();
        });
    }

    /// <summary>Errors from EBS: ErrorCode is the x-amzn-ErrorType (e.g. ValidationException, ResourceNotFoundException).</summary>
    [Serializable]
    public class AmazonEBSException : AmazonServiceException
    {
        public AmazonEBSException(string message) : base(message) { }
        public AmazonEBSException(string message, Exception innerException, ErrorType errorType, string errorCode, string requestId, HttpStatusCode statusCode)
            : base(message, innerException, errorType, errorCode, requestId, statusCode) { }
    }

    public class ChecksumAlgorithm : ConstantClass
    {
        public static readonly ChecksumAlgorithm SHA256 = new ChecksumAlgorithm("SHA256");
        public ChecksumAlgorithm(string value) : base(value) { }
    }

    /// <summary>rest-json plumbing shared by the operations.</summary>
    static class Wire
    {
        internal sealed class Marshaller : IMarshaller<IRequest, AmazonWebServiceRequest>
        {
            readonly Func<AmazonWebServiceRequest, IRequest> marshall;
            public Marshaller(Func<AmazonWebServiceRequest, IRequest> marshall) { this.marshall = marshall; }
            public IRequest Marshall(AmazonWebServiceRequest input) => marshall(input);
        }

        internal sealed class Unmarshaller : JsonResponseUnmarshaller
        {
            readonly Func<JsonUnmarshallerContext, AmazonWebServiceResponse> unmarshall;
            readonly bool streaming;
            public Unmarshaller(Func<JsonUnmarshallerContext, AmazonWebServiceResponse> unmarshall, bool streaming) { this.unmarshall = unmarshall; this.streaming = streaming; }
            public override bool HasStreamingProperty => streaming;

            public override AmazonWebServiceResponse Unmarshall(JsonUnmarshallerContext context)
            {
                var response = unmarshall(context);
                if (context.ResponseData.IsHeaderPresent("x-amzn-RequestId"))
                    response.ResponseMetadata = new ResponseMetadata { RequestId = context.ResponseData.GetHeaderValue("x-amzn-RequestId") };
                return response;
            }

            public override AmazonServiceException UnmarshallException(JsonUnmarshallerContext context, Exception innerException, HttpStatusCode statusCode)
            {
                string code = null, message = null;
                var body = ReadAll(context);
                if (string.IsNullOrWhiteSpace(body)) body = context.ResponseBody;
                try
                {
                    var j = JsonDocument.Parse(body).RootElement;
                    if (j.ValueKind == JsonValueKind.Object)
                    {
                        message = Str(j, "Message") ?? Str(j, "message");
                        code = Str(j, "__type") ?? Str(j, "code") ?? Str(j, "Code");
                    }
                }
                catch (Exception) { if (message == null && !string.IsNullOrWhiteSpace(body)) message = body.Trim(); }
                var header = context.ResponseData.IsHeaderPresent("x-amzn-ErrorType") ? context.ResponseData.GetHeaderValue("x-amzn-ErrorType") : null;
                if (!string.IsNullOrEmpty(header)) code = header;
                if (code != null)
                {
                    code = code.Split(':')[0];
                    code = code.Substring(code.LastIndexOf('#') + 1);
                }
                var requestId = context.ResponseData.IsHeaderPresent("x-amzn-RequestId") ? context.ResponseData.GetHeaderValue("x-amzn-RequestId") : null;
                return new AmazonEBSException(message ?? code ?? statusCode.ToString(), innerException,
                    (int)statusCode >= 500 ? ErrorType.Receiver : ErrorType.Sender, code ?? statusCode.ToString(), requestId, statusCode);
            }
        }

        internal static DefaultRequest Request(AmazonWebServiceRequest original, string method, string path, string pathKey, string pathValue, string memberName)
        {
            var q = new DefaultRequest(original, "EBS") { HttpMethod = method, ResourcePath = path };
            q.Headers["Content-Type"] = "application/json";
            q.Headers["X-Amz-Api-Version"] = "2019-11-02";
            q.UseQueryString = method == "GET";
            if (pathKey != null)
            {
                if (string.IsNullOrEmpty(pathValue)) throw new AmazonEBSException("Request object does not have required field " + memberName + " set");
                q.AddPathResource(pathKey, StringUtils.FromString(pathValue));
            }
            return q;
        }

        static string ReadAll(JsonUnmarshallerContext c)
        {
            using (var reader = new StreamReader(c.Stream, Encoding.UTF8, false, 4096, leaveOpen: true)) return reader.ReadToEnd();
        }

        internal static void Drain(JsonUnmarshallerContext c) => ReadAll(c);

        internal static JsonElement Json(JsonUnmarshallerContext c)
        {
            var body = ReadAll(c);
            return string.IsNullOrWhiteSpace(body) ? default : JsonDocument.Parse(body).RootElement;
        }

        internal static IEnumerable<JsonElement> Items(JsonElement o, string name)
        {
            if (o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array)
                foreach (var e in v.EnumerateArray()) yield return e;
        }

        internal static string Str(JsonElement o, string name)
            => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        // Integers may come as numbers or as strings (moto sends BlockIndex as "0").
        internal static long Long(JsonElement o, string name)
        {
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var v)) return 0;
            if (v.ValueKind == JsonValueKind.Number) return v.GetInt64();
            return v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        }
    }
}

namespace Amazon.EBS.Model
{
    public class Block
    {
        public int BlockIndex { get; set; }
        public string BlockToken { get; set; }
    }

    public class ChangedBlock
    {
        public int BlockIndex { get; set; }
        public string FirstBlockToken { get; set; }
        public string SecondBlockToken { get; set; }
    }

    public class ListSnapshotBlocksRequest : AmazonWebServiceRequest
    {
        public string SnapshotId { get; set; }
        public string NextToken { get; set; }
    }

    public class ListSnapshotBlocksResponse : AmazonWebServiceResponse
    {
        public List<Block> Blocks { get; set; } = new List<Block>();
        public int BlockSize { get; set; }
        public long VolumeSize { get; set; }
        public string NextToken { get; set; }
    }

    public class ListChangedBlocksRequest : AmazonWebServiceRequest
    {
        public string FirstSnapshotId { get; set; }
        public string SecondSnapshotId { get; set; }
        public string NextToken { get; set; }
    }

    public class ListChangedBlocksResponse : AmazonWebServiceResponse
    {
        public List<ChangedBlock> ChangedBlocks { get; set; } = new List<ChangedBlock>();
        public int BlockSize { get; set; }
        public long VolumeSize { get; set; }
        public string NextToken { get; set; }
    }

    public class GetSnapshotBlockRequest : AmazonWebServiceRequest
    {
        public string SnapshotId { get; set; }
        public int BlockIndex { get; set; }
        public string BlockToken { get; set; }
    }

    public class GetSnapshotBlockResponse : AmazonWebServiceResponse
    {
        /// <summary>The block's bytes, read straight from the HTTP response; the caller reads and disposes it.</summary>
        public Stream BlockData { get; set; }
    }

    public class StartSnapshotRequest : AmazonWebServiceRequest
    {
        public long VolumeSize { get; set; }
    }

    public class StartSnapshotResponse : AmazonWebServiceResponse
    {
        public string SnapshotId { get; set; }
    }

    public class PutSnapshotBlockRequest : AmazonWebServiceRequest
    {
        public string SnapshotId { get; set; }
        public int BlockIndex { get; set; }
        public Stream BlockData { get; set; }
        public int DataLength { get; set; }
        public string Checksum { get; set; }
        public ChecksumAlgorithm ChecksumAlgorithm { get; set; }
    }

    public class PutSnapshotBlockResponse : AmazonWebServiceResponse { }

    public class CompleteSnapshotRequest : AmazonWebServiceRequest
    {
        public string SnapshotId { get; set; }
        public int ChangedBlocksCount { get; set; }
    }

    public class CompleteSnapshotResponse : AmazonWebServiceResponse
    {
    }
}
