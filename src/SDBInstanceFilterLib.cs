/*
 * Filter settings for database instances, with a copy constructor that gives the copy its own
 * list.
 */
using System.Collections.Generic;

namespace AmazonSDKWrapper
{
    public struct SDBInstanceFilterLib
    {
        public bool Enabled;
        public List<string> DBIdentifierList;
        public SDBEngineLib DBEngineType;
        public SDBEngineModeLib DBEngineMode;

        public SDBInstanceFilterLib(SDBInstanceFilterLib dbInstanceFilterLib)
        {
            Enabled = dbInstanceFilterLib.Enabled;
            DBEngineType = dbInstanceFilterLib.DBEngineType;
            // A new list is made so that changes to the copy's identifiers do not reach the
            // source. AddRange throws if the source list is null.
            DBIdentifierList = new List<string>();
            DBIdentifierList.AddRange(dbInstanceFilterLib.DBIdentifierList);
            DBEngineMode = dbInstanceFilterLib.DBEngineMode;
        }
    }

}
