/*
 * Holds a fee's ID, school and student numbers; CreateInPS does nothing with them and always
 * returns 1.
 */
using System.Data.SqlClient;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RecordImporter
{
    class PowerSchoolFee
    {
        public int ID;
        public int SchoolID;
        public int StudentID;

        public int CreateInPS()
        {
            int rVal = 1;
            return rVal;
        }
    }
}
