// Stands in for the NuGet package AWSSDK.IdentityManagement (Amazon.IdentityManagement, Amazon.IdentityManagement.Model):
// only the members the library calls, plus the model properties AmazonCompute maps into SRoleInfoLib and SUserInfoLib.
using System;
using System.Collections.Generic;
using System.Net;
using Amazon.IdentityManagement.Model;
using Amazon.QueryProtocol;
using Amazon.Runtime;

namespace Amazon.IdentityManagement
{
    /// <summary>IAM is global: one endpoint per partition, signed for the partition's region.</summary>
    public class AmazonIdentityManagementServiceConfig : QueryClientConfig
    {
        public AmazonIdentityManagementServiceConfig() : base("IAM", "iam", "iam", "2010-05-08", null) { }

        internal override string RegionalUrl(RegionEndpoint region)
            => region.PartitionName == "aws-cn" ? "https://iam.cn-north-1.amazonaws.com.cn"
             : region.PartitionName == "aws-us-gov" ? "https://iam.us-gov.amazonaws.com"
             : "https://iam." + region.PartitionDnsSuffix;
        internal override string SigningRegion
            => RegionEndpoint?.PartitionName == "aws-cn" ? "cn-north-1" : RegionEndpoint?.PartitionName == "aws-us-gov" ? "us-gov-west-1" : "us-east-1";
    }

    public class AmazonIdentityManagementServiceException : AmazonServiceException
    {
        public AmazonIdentityManagementServiceException(string message, Exception innerException, ErrorType errorType, string errorCode, string requestId, HttpStatusCode statusCode)
            : base(message, innerException, errorType, errorCode, requestId, statusCode) { }
    }

    /// <summary>
    /// Unlike the real client, this one does not implement IAmazonIdentityManagementService.
    /// </summary>
    public class AmazonIdentityManagementServiceClient : QueryServiceClient<AmazonIdentityManagementServiceException>
    {
        public AmazonIdentityManagementServiceClient(AmazonIdentityManagementServiceConfig config) : base(config) { }
        public AmazonIdentityManagementServiceClient(AWSCredentials credentials, AmazonIdentityManagementServiceConfig config) : base(credentials, config) { }

        public ListRolesResponse ListRoles(ListRolesRequest r) => Call<ListRolesResponse>(r);
        public GetRoleResponse GetRole(GetRoleRequest r) => Call<GetRoleResponse>(r);
        public ListInstanceProfilesResponse ListInstanceProfiles(ListInstanceProfilesRequest r) => Call<ListInstanceProfilesResponse>(r);
        public GetUserResponse GetUser(GetUserRequest r) => Call<GetUserResponse>(r);
        public SimulatePrincipalPolicyResponse SimulatePrincipalPolicy(SimulatePrincipalPolicyRequest r) => Call<SimulatePrincipalPolicyResponse>(r);
    }
}

namespace Amazon.IdentityManagement.Model
{
    // ---- model ----
    public class Role
    {
        /// <summary>
        /// Only RoleName here; the real Role also has Arn, RoleId, Path and CreateDate.
        /// </summary>
        public string RoleName { get; set; }
    }
    public class InstanceProfile
    {
        public string InstanceProfileName { get; set; } public string InstanceProfileId { get; set; }
    }
    public class User
    {
        public string Path { get; set; } public string UserName { get; set; } public string UserId { get; set; }
        public DateTime CreateDate { get; set; }
    }
    public class EvaluationResult
    {
        public string EvalActionName { get; set; } public string EvalDecision { get; set; }
    }

    // ---- requests and responses ----
    public class ListRolesRequest : QueryRequest
    {
        public string Marker { get => Get<string>(); set => Set(value); }
    }
    /// <summary>
    /// This stub has no IsTruncated, unlike the real response, so only Marker shows that more pages
    /// follow.
    /// </summary>
    public class ListRolesResponse : AmazonWebServiceResponse
    { public List<Role> Roles { get; set; } = new List<Role>(); public string Marker { get; set; } }

    public class GetRoleRequest : QueryRequest { public string RoleName { get => Get<string>(); set => Set(value); } }
    public class GetRoleResponse : AmazonWebServiceResponse { public Role Role { get; set; } }

    public class ListInstanceProfilesRequest : QueryRequest
    {
        public string Marker { get => Get<string>(); set => Set(value); }
    }
    public class ListInstanceProfilesResponse : AmazonWebServiceResponse
    { public List<InstanceProfile> InstanceProfiles { get; set; } = new List<InstanceProfile>(); public string Marker { get; set; } }

    public class GetUserRequest : QueryRequest { public string UserName { get => Get<string>(); set => Set(value); } }
    public class GetUserResponse : AmazonWebServiceResponse { public User User { get; set; } }

    public class SimulatePrincipalPolicyRequest : QueryRequest
    {
        public string PolicySourceArn { get => Get<string>(); set => Set(value); }
        public List<string> ActionNames { get => GetList<string>(); set => Set(value); }
    }
    public class SimulatePrincipalPolicyResponse : AmazonWebServiceResponse
    {
        public List<EvaluationResult> EvaluationResults { get; set; } = new List<EvaluationResult>();
    }
}
