using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Amazon;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using CVVSWrapperLibManaged;
using Xunit;

namespace AmazonSDKWrapper.Tests
{
    // J58-J70: RDS, DynamoDB, DocumentDB and Redshift jobs after ConnectCloudService, on data seeded through boto3
    // (the stand-in's DocDB endpoint serves the RDS objects and refuses engine docdb at creation, so DocumentDB clusters are aurora
    // and DocumentDB instances are aurora ones given engine docdb by ModifyDBInstance).
    public class DatabaseTests : MotoTest
    {
        const string Account = "123456789012";

        /// <summary>
        /// Connects a fresh wrapper to one service. initialize must succeed first. The last error
        /// string is passed as the assert message, so a failed connect shows its reason.
        /// </summary>
        static CAmazonSDKWrapper ConnectedTo(VMAwsDiscoveryCloudService service)
        {
            var wrapper = new CAmazonSDKWrapper();
            Assert.True(wrapper.initialize("tests", "AmazonSDKWrapperTests", 1));
            Assert.True(wrapper.ConnectCloudService(Region, "testing", "testing", (int)service), wrapper.GetLastErrorString());
            return wrapper;
        }

        // Runs python with boto3 clients rds and rs (Redshift) on the stand-in.
        static void Py(string code) => Boto("rds = c('rds')\nrs = c('redshift')\npw = dict(MasterUsername='admin', MasterUserPassword='Password1')\n" + code);

        /// <summary>
        /// Enabled is left false, so neither the identifier list nor the engine filters anything.
        /// The list is given empty rather than null.
        /// </summary>
        static SDBInstanceFilterLib NoFilter => new SDBInstanceFilterLib { DBIdentifierList = new List<string>() };

        /// <summary>
        /// The tests never rely on the wrapper's order, so names are sorted before they are
        /// compared.
        /// </summary>
        static string[] Sorted(IEnumerable<string> names) => names.OrderBy(n => n).ToArray();

        [Fact]
        public void RdsInstancesByTagAndFilter()
        {
            var w = ConnectedTo(VMAwsDiscoveryCloudService.AWSRDS);
            Py(@"
for name, engine, env in [('db-a', 'postgres', 'prod'), ('db-b', 'mysql', 'prod'), ('db-c', 'postgres', 'dev')]:
    rds.create_db_instance(DBInstanceIdentifier=name, DBInstanceClass='db.t3.micro', Engine=engine, AllocatedStorage=20, Tags=[{'Key': 'env', 'Value': env}], **pw)
");
            // An empty tag key means no tag filter. A key with an empty value matches every
            // resource carrying that key, and all three carry env.
            Assert.Equal(3, w.RefreshDBInstanceInfoList(0, 0, "", "", Region, NoFilter));
            Assert.Equal(3, w.RefreshDBInstanceInfoList(0, 0, "env", "", Region, NoFilter));
            Assert.Equal(2, w.RefreshDBInstanceInfoList(0, 0, "env", "prod", Region, NoFilter));
            // The Get call returns what the last Refresh kept, here the two prod instances.
            var list = w.GetDBInstanceInfoList(0, 0);
            Assert.Equal(new[] { "db-a", "db-b" }, Sorted(list.Select(i => i.dbInstanceIdentifier)));
            var a = list.Single(i => i.dbInstanceIdentifier == "db-a");
            Assert.Equal("postgres", a.engine);
            Assert.Equal("db.t3.micro", a.dBInstanceClass);
            Assert.Equal(Region, a.regionName);
            Assert.Equal(20, a.allocatedStorage);
            Assert.False(string.IsNullOrEmpty(a.endPoint));

            var filter = new SDBInstanceFilterLib { Enabled = true, DBIdentifierList = new List<string> { "db-a", "db-b", "db-c" }, DBEngineType = SDBEngineLib.PostgreSQL };
            // The tag arguments are empty, so only the enabled filter applies. The engine
            // PostgreSQL keeps db-a and db-c across both environments.
            Assert.Equal(2, w.RefreshDBInstanceInfoList(0, 0, "", "", Region, filter));
            Assert.Equal(new[] { "db-a", "db-c" }, Sorted(w.GetDBInstanceInfoList(0, 0).Select(i => i.dbInstanceIdentifier)));

            // A region other than the seeded one gives -1 rather than 0, and the error string
            // names that region.
            Assert.Equal(-1, w.RefreshDBInstanceInfoList(0, 0, "", "", "eu-west-3", NoFilter));
            Assert.Contains("eu-west-3", w.GetLastErrorString());
        }

        [Fact]
        public void RdsSnapshotsListDeleteCopyShareRestore()
        {
            var w = ConnectedTo(VMAwsDiscoveryCloudService.AWSRDS);
            Py(@"
rds.create_db_instance(DBInstanceIdentifier='db-a', DBInstanceClass='db.t3.micro', Engine='postgres', AllocatedStorage=20, **pw)
for s in ['snap-1', 'snap-2']:
    rds.create_db_snapshot(DBSnapshotIdentifier=s, DBInstanceIdentifier='db-a')
west = c('rds', 'us-west-2')
west.create_db_instance(DBInstanceIdentifier='db-w', DBInstanceClass='db.t3.micro', Engine='postgres', AllocatedStorage=20, **pw)
west.create_db_snapshot(DBSnapshotIdentifier='west-1', DBInstanceIdentifier='db-w')
");
            // J59: the automated snapshot of db-a and the two manual ones; then one by id.
            Assert.Equal(3, w.RefreshDBSnapshotInfoList(0, 0));
            // Region and snapshot id narrow the list to a single snapshot.
            Assert.Equal(1, w.RefreshDBSnapshotInfoList(0, 0, Region, "snap-2"));
            var s = w.GetDBSnapshotInfoList(0, 0).Single();
            Assert.Equal("snap-2", s.DBSnapshotIdentifier);
            Assert.Equal("db-a", s.DBInstanceIdentifier);
            Assert.Equal("manual", s.SnapshotType);
            Assert.Equal("postgres", s.Engine);
            // An unknown id gives -1, and the service's error code reaches the last error string.
            Assert.Equal(-1, w.RefreshDBSnapshotInfoList(0, 0, Region, "snap-x"));
            Assert.Contains("DBSnapshotNotFound", w.GetLastErrorString());

            // J62
            Assert.True(w.DeleteDBInstanceSnapshot(Region, "snap-1"), w.GetLastErrorString());
            // A second delete of the same snapshot fails with the service's not-found code.
            Assert.False(w.DeleteDBInstanceSnapshot(Region, "snap-1"));
            Assert.Contains("DBSnapshotNotFound", w.GetLastErrorString());

            // J63
            var copy = new SDBCopyDBSnapshotRequestLib { SourceDbSnapshotId = "snap-2", TargetDbSnapshotId = "snap-2-copy", CopyTags = true, Tags = new List<STagInfoLib>() };
            Assert.True(w.CopyDBSnapshot(Region, copy), w.GetLastErrorString());
            Assert.Equal(1, w.RefreshDBSnapshotInfoList(0, 0, Region, "snap-2-copy"));
            // From another region: the source is an ARN there, the copy lands in the connected region.
            copy = new SDBCopyDBSnapshotRequestLib { SourceDbSnapshotId = "arn:aws:rds:us-west-2:" + Account + ":snapshot:west-1", SourceRegion = "us-west-2", TargetDbSnapshotId = "west-1-copy", Tags = new List<STagInfoLib>() };
            Assert.True(w.CopyDBSnapshot(Region, copy), w.GetLastErrorString());
            Assert.Equal(1, w.RefreshDBSnapshotInfoList(0, 0, Region, "west-1-copy"));
            // An empty target is refused with the wrapper's own message.
            copy.TargetDbSnapshotId = "";
            Assert.False(w.CopyDBSnapshot(Region, copy));
            Assert.Contains("TargetDbSnapshotId is not set", w.GetLastErrorString());

            // J64
            var share = new SDBModifyDBSnapshotAttributeRequestLib { DBSnapshotIdentifier = "snap-2", ValuesToAdd = new List<string> { "111122223333", "444455556666" }, ValuesToRemove = new List<string>() };
            Assert.True(w.ModifyDBSnapshotAttribute(Region, share), w.GetLastErrorString());
            share = new SDBModifyDBSnapshotAttributeRequestLib { DBSnapshotIdentifier = "snap-2", ValuesToAdd = new List<string>(), ValuesToRemove = new List<string> { "111122223333" } };
            Assert.True(w.ModifyDBSnapshotAttribute(Region, share), w.GetLastErrorString());
            Py(@"
a = rds.describe_db_snapshot_attributes(DBSnapshotIdentifier='snap-2')['DBSnapshotAttributesResult']['DBSnapshotAttributes']
assert [x['AttributeValues'] for x in a if x['AttributeName'] == 'restore'] == [['444455556666']], a
");
            // The remove-only request is reused on an unknown snapshot id.
            share.DBSnapshotIdentifier = "snap-x";
            Assert.False(w.ModifyDBSnapshotAttribute(Region, share));
            Assert.Contains("DBSnapshotNotFound", w.GetLastErrorString());

            // J65
            var restore = new SDBRestoreDBInstanceFromDBSnapshotRequestLib
            {
                DBSnapshotIdentifier = "snap-2", DBInstanceIdentifier = "db-restored", DBInstanceClass = "db.t3.small", Port = 6543,
                Tags = new List<STagInfoLib> { new STagInfoLib { Key = "restored", Value = "yes" } }, VpcSecurityGroupIds = new List<string>()
            };
            Assert.True(w.RestoreDBSnapshot(Region, restore), w.GetLastErrorString());
            Assert.Equal(1, w.RefreshDBInstanceInfoList(0, 0, "restored", "yes", Region, NoFilter));
            var r = w.GetDBInstanceInfoList(0, 0).Single();
            Assert.Equal("db-restored", r.dbInstanceIdentifier);
            Assert.Equal("db.t3.small", r.dBInstanceClass);
            Assert.Equal(6543, r.Port);
            restore.DBInstanceIdentifier = "";
            Assert.False(w.RestoreDBSnapshot(Region, restore));
            Assert.Contains("DBInstanceIdentifier is not set", w.GetLastErrorString());
        }

        [Fact]
        public void RdsClustersByTagAndFilter()
        {
            var w = ConnectedTo(VMAwsDiscoveryCloudService.AWSRDS);
            Py(@"
for name, engine, mode, env in [('cl-a', 'aurora-postgresql', 'provisioned', 'prod'), ('cl-b', 'aurora-mysql', 'provisioned', 'prod'), ('cl-c', 'aurora-postgresql', 'serverless', 'dev')]:
    rds.create_db_cluster(DBClusterIdentifier=name, Engine=engine, EngineMode=mode, Tags=[{'Key': 'env', 'Value': env}], **pw)
");
            // In the cluster refresh the region comes after the filter, unlike in the instance
            // refresh.
            Assert.Equal(2, w.RefreshDBClusterInfoList(0, 0, "env", "prod", NoFilter, Region));
            var list = w.GetRDSClusterInfoList(0, 0);
            Assert.Equal(new[] { "cl-a", "cl-b" }, Sorted(list.Select(c => c.DBClusterIdentifier)));
            var a = list.Single(c => c.DBClusterIdentifier == "cl-a");
            Assert.Equal("aurora-postgresql", a.Engine);
            Assert.Equal(Region, a.Region);
            Assert.Equal("arn:aws:rds:" + Region + ":" + Account + ":cluster:cl-a", a.DBClusterArn);

            // Of the three clusters, only cl-c is both aurora-postgresql and serverless.
            var filter = new SDBInstanceFilterLib { Enabled = true, DBIdentifierList = new List<string> { "cl-a", "cl-b", "cl-c" }, DBEngineType = SDBEngineLib.AuroraPostgreSQL, DBEngineMode = SDBEngineModeLib.Serverless };
            Assert.Equal(1, w.RefreshDBClusterInfoList(0, 0, "", "", filter, Region));
            Assert.Equal("cl-c", w.GetRDSClusterInfoList(0, 0).Single().DBClusterIdentifier);
            // The filter is enabled with no engine type or mode, so only the identifier list
            // applies and cl-c drops out.
            filter = new SDBInstanceFilterLib { Enabled = true, DBIdentifierList = new List<string> { "cl-a", "cl-b" } };
            Assert.Equal(2, w.RefreshDBClusterInfoList(0, 0, "", "", filter, Region));

            // A wrapper connected to DynamoDB refuses cluster listing instead of returning an
            // empty list.
            var dynamo = ConnectedTo(VMAwsDiscoveryCloudService.AWSDynamoDB);
            Assert.Equal(-1, dynamo.RefreshDBClusterInfoList(0, 0, "", "", NoFilter, Region));
            Assert.Contains("Not connected to RDS", dynamo.GetLastErrorString());
        }

        [Fact]
        public void RdsClusterSnapshotsListDeleteCopyShareRestore()
        {
            var w = ConnectedTo(VMAwsDiscoveryCloudService.AWSRDS);
            Py(@"
rds.create_db_cluster(DBClusterIdentifier='cl-a', Engine='aurora-postgresql', **pw)
rds.create_db_cluster_snapshot(DBClusterSnapshotIdentifier='cs-1', DBClusterIdentifier='cl-a', Tags=[{'Key': 'env', 'Value': 'prod'}])
rds.create_db_cluster_snapshot(DBClusterSnapshotIdentifier='cs-2', DBClusterIdentifier='cl-a', Tags=[{'Key': 'env', 'Value': 'dev'}])
");
            // J61: the automated snapshot of cl-a and the two manual ones; by tag; by id.
            Assert.Equal(3, w.RefreshDBClusterSnapshotInfoList(0, 0));
            // Tag env=prod matches only cs-1.
            Assert.Equal(1, w.RefreshDBClusterSnapshotInfoList(0, 0, "env", "prod"));
            Assert.Equal("cs-1", w.GetDBClusterSnapshotInfoList(0, 0).Single().DBClusterSnapshotIdentifier);
            // The tag arguments are left empty, so only region and id select.
            Assert.Equal(1, w.RefreshDBClusterSnapshotInfoList(0, 0, "", "", Region, "cs-2"));
            var s = w.GetDBClusterSnapshotInfoList(0, 0).Single();
            Assert.Equal("cl-a", s.DBClusterIdentifier);
            Assert.Equal("manual", s.SnapshotType);
            Assert.Equal("aurora-postgresql", s.Engine);
            Assert.Equal(-1, w.RefreshDBClusterSnapshotInfoList(0, 0, "", "", Region, "cs-x"));
            Assert.Contains("DBClusterSnapshotNotFound", w.GetLastErrorString());

            // J62
            Assert.True(w.DeleteDBClusterSnapshot(Region, "cs-1"), w.GetLastErrorString());
            Assert.False(w.DeleteDBClusterSnapshot(Region, "cs-1"));
            Assert.Contains("DBClusterSnapshotNotFound", w.GetLastErrorString());

            // J63
            var copy = new SDBCopyDBClusterSnapshotRequestLib { SourceDbClusterSnapshotId = "cs-2", TargetDbClusterSnapshotId = "cs-2-copy", Tags = new List<STagInfoLib>() };
            Assert.True(w.CopyDBClusterSnapshot(Region, copy), w.GetLastErrorString());
            Assert.Equal(1, w.RefreshDBClusterSnapshotInfoList(0, 0, "", "", Region, "cs-2-copy"));
            // An empty source is refused with the wrapper's own message.
            copy.SourceDbClusterSnapshotId = "";
            Assert.False(w.CopyDBClusterSnapshot(Region, copy));
            Assert.Contains("SourceDbClusterSnapshotId is not set", w.GetLastErrorString());

            // J64
            var share = new SDBModifyDBClusterSnapshotAttributeRequestLib { DBClusterSnapshotIdentifier = "cs-2", ValuesToAdd = new List<string> { "111122223333", "444455556666" }, ValuesToRemove = new List<string>() };
            Assert.True(w.ModifyDBClusterSnapshotAttribute(Region, share), w.GetLastErrorString());
            // Removing 444455556666 leaves only 111122223333, as the Python assert checks.
            share = new SDBModifyDBClusterSnapshotAttributeRequestLib { DBClusterSnapshotIdentifier = "cs-2", ValuesToAdd = new List<string>(), ValuesToRemove = new List<string> { "444455556666" } };
            Assert.True(w.ModifyDBClusterSnapshotAttribute(Region, share), w.GetLastErrorString());
            Py(@"
a = rds.describe_db_cluster_snapshot_attributes(DBClusterSnapshotIdentifier='cs-2')['DBClusterSnapshotAttributesResult']['DBClusterSnapshotAttributes']
assert [x['AttributeValues'] for x in a if x['AttributeName'] == 'restore'] == [['111122223333']], a
");

            // J65: a cluster from the snapshot, then an instance in it.
            var restore = new SDBRestoreDBClusterFromSnapshotRequestLib
            {
                SnapshotIdentifier = "cs-2", DBClusterIdentifier = "cl-restored", Engine = "aurora-postgresql", Port = 5433,
                Tags = new List<STagInfoLib>(), VpcSecurityGroupIds = new List<string>()
            };
            Assert.True(w.RestoreDBClusterSnapshot(Region, restore), w.GetLastErrorString());
            var create = new SDBCreateDBInstanceRequestLib
            {
                DBInstanceIdentifier = "cl-restored-1", DBClusterIdentifier = "cl-restored", DBInstanceClass = "db.r5.large", Engine = "aurora-postgresql",
                Tags = new List<STagInfoLib> { new STagInfoLib { Key = "env", Value = "restored" } }, VpcSecurityGroupIds = new List<string>()
            };
            // The instance is created inside the restored cluster. Its tag env=restored is the
            // only one of that value, so the refresh below finds just it.
            Assert.True(w.CreateDBInstance(Region, create), w.GetLastErrorString());
            Assert.Equal(1, w.RefreshDBClusterInfoList(0, 0, "", "", new SDBInstanceFilterLib { Enabled = true, DBIdentifierList = new List<string> { "cl-restored" } }, Region));
            // The port given at restore shows up on the cluster.
            Assert.Equal(5433, w.GetRDSClusterInfoList(0, 0).Single().Port);
            Assert.Equal(1, w.RefreshDBInstanceInfoList(0, 0, "env", "restored", Region, NoFilter));
            Assert.Equal("cl-restored", w.GetDBInstanceInfoList(0, 0).Single().DBClusterIdentifier);
            create.DBInstanceIdentifier = "";
            Assert.False(w.CreateDBInstance(Region, create));
            Assert.Contains("DBInstanceIdentifier is not set", w.GetLastErrorString());
        }

        [Fact]
        public void DynamoTablesByTag()
        {
            var w = ConnectedTo(VMAwsDiscoveryCloudService.AWSDynamoDB);
            // The tables are made with the .NET SDK directly rather than through Py.
            var client = new AmazonDynamoDBClient(new BasicAWSCredentials("testing", "testing"), new AmazonDynamoDBConfig { RegionEndpoint = RegionEndpoint.USEast1 });
            foreach (var t in new[] { "orders", "users", "logs" })
                client.CreateTable(new CreateTableRequest
                {
                    TableName = t, BillingMode = BillingMode.PAY_PER_REQUEST,
                    KeySchema = new List<KeySchemaElement> { new KeySchemaElement("id", KeyType.HASH) },
                    AttributeDefinitions = new List<AttributeDefinition> { new AttributeDefinition("id", ScalarAttributeType.S) },
                    Tags = new List<Tag> { new Tag { Key = "env", Value = t == "logs" ? "dev" : "prod" } }
                });
            // One item goes into orders, so its itemCount of 1 is checked below.
            client.PutItem("orders", new Dictionary<string, AttributeValue> { { "id", new AttributeValue("1") } });

            Assert.Equal(3, w.RefreshDynamoTableInfoList(0, 0));
            // The DynamoDB refresh takes the region before the tag key and value, unlike the RDS
            // refreshes.
            Assert.Equal(2, w.RefreshDynamoTableInfoList(0, 0, Region, "env", "prod"));
            var list = w.GetDynamoTableInfoList();
            Assert.Equal(new[] { "orders", "users" }, Sorted(list.Select(t => t.tableName)));
            var orders = list.Single(t => t.tableName == "orders");
            Assert.Equal("arn:aws:dynamodb:" + Region + ":" + Account + ":table/orders", orders.tableArn);
            Assert.Equal(Region, orders.region);
            Assert.Equal(1, orders.itemCount);
        }

        [Fact]
        public void DocDBInstancesClustersAndSnapshots()
        {
            var w = ConnectedTo(VMAwsDiscoveryCloudService.AWSDocDB);
            Py(@"
for c, env in [('dc-a', 'prod'), ('dc-b', 'dev')]:
    rds.create_db_cluster(DBClusterIdentifier=c, Engine='aurora-postgresql', Tags=[{'Key': 'env', 'Value': env}], **pw)
    for i in ['1', '2']:
        rds.create_db_instance(DBInstanceIdentifier=c + '-' + i, DBClusterIdentifier=c, DBInstanceClass='db.r5.large', Engine='aurora-postgresql', Tags=[{'Key': 'env', 'Value': env}])
        if c + '-' + i != 'dc-b-2':
            rds.modify_db_instance(DBInstanceIdentifier=c + '-' + i, Engine='docdb', ApplyImmediately=True)
rds.create_db_cluster_snapshot(DBClusterSnapshotIdentifier='ds-1', DBClusterIdentifier='dc-a', Tags=[{'Key': 'env', 'Value': 'prod'}])
rds.create_db_cluster_snapshot(DBClusterSnapshotIdentifier='ds-2', DBClusterIdentifier='dc-b', Tags=[{'Key': 'env', 'Value': 'dev'}])
");
            // J67: the aurora instance dc-b-2 and the aurora clusters are not DocumentDB's.
            Assert.Equal(3, w.RefreshDocDBInstanceInfoList(0, 0));
            // Only dc-a-1 and dc-a-2 carry env=prod and engine docdb.
            Assert.Equal(2, w.RefreshDocDBInstanceInfoList(0, 0, Region, "env", "prod"));
            var instances = w.GetDocDBInstanceInfoList();
            Assert.Equal(new[] { "dc-a-1", "dc-a-2" }, Sorted(instances.Select(i => i.DBInstanceIdentifier)));
            Assert.All(instances, i => { Assert.Equal("dc-a", i.DBClusterIdentifier); Assert.Equal("db.r5.large", i.DBInstanceClass); Assert.Equal(Region, i.region); });
            // Both clusters are aurora, so none counts as DocumentDB and the result is 0, not -1.
            Assert.Equal(0, w.RefreshDocDBClusterInfoList(0, 0));

            // J68: automated snapshot of each cluster plus the two manual ones; by tag; by id; delete.
            Assert.Equal(4, w.RefreshDocDBClusterSnapshotInfoList(0, 0));
            Assert.Equal(1, w.RefreshDocDBClusterSnapshotInfoList(0, 0, "env", "prod"));
            Assert.Equal("ds-1", w.GetDocDBClusterSnapshotInfoList().Single().DBClusterSnapshotIdentifier);
            // The arguments are region, tag key, tag value and then the snapshot id.
            Assert.Equal(1, w.RefreshDocDBClusterSnapshotInfoList(0, 0, Region, "", "", "ds-2"));
            Assert.Equal("dc-b", w.GetDocDBClusterSnapshotInfoList().Single().DBClusterIdentifier);
            Assert.True(w.DeleteDocDBClusterSnapshot(Region, "ds-2"), w.GetLastErrorString());
            // Once the snapshot is deleted, a lookup by its id is an error, not an empty result.
            Assert.Equal(-1, w.RefreshDocDBClusterSnapshotInfoList(0, 0, Region, "", "", "ds-2"));
            Assert.Contains("DBClusterSnapshotNotFound", w.GetLastErrorString());
            Assert.False(w.DeleteDocDBClusterSnapshot(Region, "ds-2"));
            // The failed delete puts the snapshot id in the error string.
            Assert.Contains("ds-2", w.GetLastErrorString());
        }

        // J67 past the stand-in's page of 100 instances.
        [Fact]
        public void DocDBInstancesPaged()
        {
            var w = ConnectedTo(VMAwsDiscoveryCloudService.AWSDocDB);
            Py(@"
for i in range(101):
    rds.create_db_instance(DBInstanceIdentifier='db-%d' % i, DBInstanceClass='db.t3.micro', Engine='postgres', AllocatedStorage=20, **pw)
    rds.modify_db_instance(DBInstanceIdentifier='db-%d' % i, Engine='docdb', ApplyImmediately=True)
");
            // 101 is one more than a page holds, so this count is reached only if the wrapper
            // follows the marker to the next page.
            Assert.Equal(101, w.RefreshDocDBInstanceInfoList(0, 0));
        }

        [Fact]
        public void RedshiftClustersAndSnapshots()
        {
            var w = ConnectedTo(VMAwsDiscoveryCloudService.AWSRedshift);
            Py(@"
for c, env in [('rs-a', 'prod'), ('rs-b', 'dev')]:
    rs.create_cluster(ClusterIdentifier=c, NodeType='dc2.large', ClusterType='single-node', DBName='dev', Tags=[{'Key': 'env', 'Value': env}], **pw)
rs.create_cluster_snapshot(SnapshotIdentifier='rss-1', ClusterIdentifier='rs-a', Tags=[{'Key': 'env', 'Value': 'prod'}])
rs.create_cluster_snapshot(SnapshotIdentifier='rss-2', ClusterIdentifier='rs-a', Tags=[{'Key': 'env', 'Value': 'dev'}])
rs.create_cluster_snapshot(SnapshotIdentifier='rss-3', ClusterIdentifier='rs-b', Tags=[{'Key': 'env', 'Value': 'prod'}])
");
            // J69
            Assert.Equal(2, w.RefreshRedshiftClusterInfoList(0, 0));
            // Tag env=prod matches only rs-a.
            Assert.Equal(1, w.RefreshRedshiftClusterInfoList(0, 0, Region, "env", "prod"));
            var c = w.GetRedshiftClusterInfoList().Single();
            Assert.Equal("rs-a", c.ClusterIdentifier);
            Assert.Equal("dc2.large", c.NodeType);
            Assert.Equal("dev", c.DBName);
            Assert.Equal(Region, c.region);

            // J70: by tag (the snapshot ARN names its cluster), by id, delete.
            Assert.Equal(2, w.RefreshRedshiftClusterSnapshotInfoList(0, 0, "env", "prod"));
            // rss-1 and rss-3 carry env=prod. rss-2 is on rs-a too but tagged dev, so the match
            // follows the snapshot's own tag.
            Assert.Equal(new[] { "rss-1", "rss-3" }, Sorted(w.GetRedshiftClusterSnapshotInfoList().Select(s => s.SnapshotIdentifier)));
            Assert.Equal(1, w.RefreshRedshiftClusterSnapshotInfoList(0, 0, Region, "", "", "rss-3"));
            var s = w.GetRedshiftClusterSnapshotInfoList().Single();
            Assert.Equal("rs-b", s.ClusterIdentifier);
            Assert.Equal("manual", s.SnapshotType);
            // The full count includes the automated snapshots, so it is taken here and compared
            // relatively rather than fixed.
            int all = w.RefreshRedshiftClusterSnapshotInfoList(0, 0);
            Assert.True(w.DeleteRedshiftClusterSnapshot(Region, "rss-3"), w.GetLastErrorString());
            Assert.Equal(all - 1, w.RefreshRedshiftClusterSnapshotInfoList(0, 0));
            Assert.False(w.DeleteRedshiftClusterSnapshot(Region, "rss-3"));
            // The failed delete puts the snapshot id in the error string.
            Assert.Contains("rss-3", w.GetLastErrorString());
        }
    }
}
