/*
 * Start has an empty body and the class holds no state.
 */
using MqCenCore;
using VNDBUtils;
using MqUtilsNET;
using System.Data.SqlClient;
using System.Data.OleDb;
using MqRulesNET;

namespace MqMailCheck
{
    class IncomingEmailIntegrityChecker
    {
        public void Start()
        {            
        }
    }
}
