using Oracle.DataAccess.Client;
using System;
using System.Configuration;
using System.Data;

namespace TIFQueueProcessor
{
    /// <summary>
    /// Provides database access for TIFQueueProcessor
    /// </summary>
    public static class DbAccess
    {
        /// <summary>
        /// The static constructor reads this once. If the "TIFQueue.ConnectionString" entry is
        /// missing, the indexer returns null and the constructor throws. Every later use of
        /// DbAccess then fails with a TypeInitializationException.
        /// </summary>
        private static string mConnectionString = String.Empty;

        /// <summary>
        /// Gets the connection.
        /// </summary>
        /// <returns></returns>
        private static OracleConnection GetConnection()
        {
            OracleConnection conn = new OracleConnection(mConnectionString);
            conn.Open();

            return conn;
        }

        /// <summary>
        /// Static constructor.
        /// </summary>
        static DbAccess()
        {
            //get connection strings
            mConnectionString = ConfigurationManager.ConnectionStrings["TIFQueue.ConnectionString"].ConnectionString;
        }

        /// <summary>
        /// Inserts new request for sending CIS to TIF queue.
        /// </summary>
        /// <param name="aGroupIdentifier">vlastní identifikace svazku (GCCID)</param>
        /// <param name="aServiceSystem">název služby pro příjem</param>
        /// <param name="aServiceName">název webové služby pro příjem (jméno metody)</param>
        /// <param name="aServiceVersion">verze webové služby pro příjem</param>
        /// <param name="aRequestDescription">popis požadavku</param>
        /// <param name="aEntityID">identifikátor </param>
        /// <param name="aEntityType">Typ entity</param>
        /// <param name="aRequest">zpráva (stav CIS zpřístupněný jako text) (ukládá se do databáze XML SchemaDocument XML Schema Document)</param>
        /// <param name="aCreatedAt">datum a čas vytvoření</param>
        /// <param name="aCreatedBy">uživatel nebo proces vytvoření</param>
        /// <returns>returns the ID of the created TIF queue item</returns>
        public static int EnqueueRequest(string aGroupIdentifier, string aServiceSystem, string aServiceName, string aServiceVersion, string aRequestDescription, int aEntityID, TIFEntityType aEntityType, string aRequest, DateTime aCreatedAt, string aCreatedBy)
        {
            int ret = -1;
            OracleConnection conn = GetConnection();
            OracleTransaction trans = conn.BeginTransaction();
            try
            {		
                OracleCommand cmd = new OracleCommand("TIF_QUEUE_PKG.EnqueueRequest", conn);
                cmd.CommandType = CommandType.StoredProcedure;        
                // ODP.NET binds parameters by position unless BindByName is set. The return value
                // must therefore be added first, and the inputs in the order the stored function
                // declares them. The names given here do not decide the matching.
                cmd.Parameters.Add("aReturnValue", OracleDbType.Int32, ParameterDirection.ReturnValue);
                cmd.Parameters.Add("aGroupIdentifier", OracleDbType.Varchar2, aGroupIdentifier, ParameterDirection.Input);
                cmd.Parameters.Add("aServiceSystem", OracleDbType.Varchar2, aServiceSystem, ParameterDirection.Input);
                cmd.Parameters.Add("aServiceName", OracleDbType.Varchar2, aServiceName, ParameterDirection.Input);
                cmd.Parameters.Add("aServiceVersion", OracleDbType.Varchar2, aServiceVersion, ParameterDirection.Input);
                cmd.Parameters.Add("aRequestDescription", OracleDbType.Varchar2, aRequestDescription, ParameterDirection.Input);
                cmd.Parameters.Add("aEntityID", OracleDbType.Int32, aEntityID, ParameterDirection.Input);
                // The enum member name is stored as the entity type code. Renaming a TIFEntityType
                // member changes the code sent to the database, and it must match a
                // tif_entity_type code.
                cmd.Parameters.Add("aEntityTypeCode", OracleDbType.Varchar2, aEntityType.ToString(), ParameterDirection.Input);
                cmd.Parameters.Add("aRequest", OracleDbType.Varchar2, aRequest, ParameterDirection.Input);
                cmd.Parameters.Add("aCreatedAt", OracleDbType.Date, aCreatedAt, ParameterDirection.Input);
                cmd.Parameters.Add("aCreatedBy", OracleDbType.Varchar2, aCreatedBy, ParameterDirection.Input);
                cmd.ExecuteNonQuery();
                // The new id is read before Commit, so the id and the insert either both succeed
                // or the transaction is rolled back and the exception rethrown.
                ret = Convert.ToInt32(cmd.Parameters["aReturnValue"].Value.ToString());
                trans.Commit();		
            }
            catch(Exception e)
            {
                trans.Rollback();
                throw e;
            }
            finally
            {
                trans.Dispose();
                conn.Close();
                conn.Dispose();
            }

            return ret;
        }

        /// <summary>
        /// Inserts information about new try of sending TIF request for an item from TIF queue
        /// </summary>
        /// <param name="aTIFQueueID">identifikátor položky ve frontě (tif_queue.tif_queue_id)</param>
        /// <param name="aMsgID">jedinečný identifikátor požadavku (tif_queue.msgid)</param>
        /// <param name="aUUID">identifikátor svazku v CIS dávajícím odpověď (tif_queue.uuid)</param>
        /// <param name="aAttemptAt">datum a čas pokusu o odeslání</param>
        /// <param name="aAttemptBy">uživatel nebo proces vytvoření</param>
        public static void SendAttempt(int aTIFQueueID, string aMsgID, string aUUID, DateTime aAttemptAt, string aAttemptBy)
        {
            OracleConnection conn = GetConnection();
            OracleTransaction trans = conn.BeginTransaction();
            try
            {
                // The attempt details are written and committed in their own transaction,
                // separately from the later SetResponse call. A failure between the two leaves the
                // attempt recorded without a response.
                OracleCommand cmd = new OracleCommand("TIF_QUEUE_PKG.SendAttempt", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("aTIFQueueID", OracleDbType.Int32, aTIFQueueID, ParameterDirection.Input);
                cmd.Parameters.Add("aMsgID", OracleDbType.Varchar2, aMsgID, ParameterDirection.Input);
                cmd.Parameters.Add("aUUID", OracleDbType.Varchar2, aUUID, ParameterDirection.Input);
                cmd.Parameters.Add("aAttemptAt", OracleDbType.Date, aAttemptAt, ParameterDirection.Input);
                cmd.Parameters.Add("aAttemptBy", OracleDbType.Varchar2, aAttemptBy, ParameterDirection.Input);
                cmd.ExecuteNonQuery();
                trans.Commit();		
            }
            catch(Exception e)
            {
                trans.Rollback();
                throw e;
            }
            finally
            {
                trans.Dispose();
                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Inserts result of sending TIF request for an item from TIF queue
        /// </summary>
        /// <param name="aTIFQueueID">identifikátor položky ve frontě (tif_queue.tif_queue_id)</param>
        /// <param name="aStatus">stav položky ve TIF frontě</param>
        /// <param name="aResponse">odpověď vzdáleného systému. V případě chyby odeslání jsou odeslána data z proměnné LAST_ERROR (ukládá se do databáze XML SchemaDocument XML Schema Document + FORMAT JSON)</param>
        /// <param name="aError">Error text if queue item was not successfully processed</param>
        /// <param name="aModifiedAt">datum a čas aktualizace - naplní se jen pokud status je jiný než WAITING</param>
        /// <param name="aModifiedBy">uživatel nebo proces aktualizace - naplní se jen pokud status je jiný než WAITING</param>
        /// <param name="aTIFErrorID">identifikátor chyby v SUIR</param>
        /// <param name="aSendAttemptCount">Počet pokusů o odeslání</param>
        public static void SetResponse(int aTIFQueueID, TIFQueueStatus aStatus, string aResponse, string aError, DateTime aModifiedAt, string aModifiedBy, int? aTIFErrorID = null, int? aSendAttemptCount = null)
        {
            OracleConnection conn = GetConnection();
            OracleTransaction trans = conn.BeginTransaction();
            try
            {
                OracleCommand cmd = new OracleCommand("TIF_QUEUE_PKG.SetResponse", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("aTIFQueueID", OracleDbType.Int32, aTIFQueueID, ParameterDirection.Input);
                // The enum member name is passed as the status code. TIFQueueStatus member names
                // must match the codes in tif_queue_status, such as WAITING and SUCCESS, which the
                // queries here compare as literals.
                cmd.Parameters.Add("aStatusCode", OracleDbType.Varchar2, aStatus.ToString(), ParameterDirection.Input);
                cmd.Parameters.Add("aResponse", OracleDbType.Varchar2, aResponse, ParameterDirection.Input);
                // The error text parameter is declared with a fixed size of 4000 characters. The
                // other text parameters take their size from the value.
                cmd.Parameters.Add("aError", OracleDbType.Varchar2, 4000, aError, ParameterDirection.Input);
                cmd.Parameters.Add("aModifiedAt", OracleDbType.Date, aModifiedAt, ParameterDirection.Input);
                cmd.Parameters.Add("aModifiedBy", OracleDbType.Varchar2, aModifiedBy, ParameterDirection.Input);
                // The attempt count and error id are optional and default to null when the caller
                // does not supply them.
                cmd.Parameters.Add("aTIFErrorID", OracleDbType.Int32, aTIFErrorID, ParameterDirection.Input);
                cmd.Parameters.Add("aSendAttemptCount", OracleDbType.Int32, aSendAttemptCount, ParameterDirection.Input);
                cmd.ExecuteNonQuery();
                trans.Commit();		
            }
            catch(Exception e)
            {
                trans.Rollback();
                throw e;
            }
            finally
            {
                trans.Dispose();
                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Inserts information to TIF queue about processing result
        /// </summary>
        /// <param name="aTIFQueueID">identifikátor položky ve frontě (tif_queue.tif_queue_id)</param>
        /// <param name="aModifiedAt">datum a čas aktualizace</param>
        /// <param name="aModifiedBy">uživatel nebo proces aktualizace</param>
        public static void SetQueueForReprocessing(int aTIFQueueID, DateTime aModifiedAt, string aModifiedBy)
        {
            OracleConnection conn = GetConnection();
            OracleTransaction trans = conn.BeginTransaction();
            try
            {
                // The queue item is identified only by id. Who made the change and when are passed
                // through for the package to record.
                OracleCommand cmd = new OracleCommand("TIF_QUEUE_PKG.SetQueueForReprocessing", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("aTIFQueueID", OracleDbType.Int32, aTIFQueueID, ParameterDirection.Input);
                cmd.Parameters.Add("aModifiedAt", OracleDbType.Date, aModifiedAt, ParameterDirection.Input);
                cmd.Parameters.Add("aModifiedBy", OracleDbType.Varchar2, aModifiedBy, ParameterDirection.Input);
                cmd.ExecuteNonQuery();
                trans.Commit();		
            }
            catch(Exception e)
            {
                trans.Rollback();
                throw e;
            }
            finally
            {
                trans.Dispose();
                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Returns waiting messages from tif_queue table that are also in order by group_identificator - for each group_identificator is only one message returned
        /// </summary>
        /// <returns>result is DataTable with following columns: tif_queue_id, service_system, service_name, service_version, request, uuid, group_identifier, send_attempt_count, first_send_attempt, last_send_attempt, tif_cis_error_id</returns>
        public static DataTable GetWaitingMessages()
        {
            OracleConnection conn = GetConnection();

            // An item is returned only if no item with a lower tif_queue_id in the same
            // group_identifier has any status other than SUCCESS. This keeps at most one item per
            // group in flight and sends them in id order. For example, if group G holds 5
            // (SUCCESS), 7 (FAILED) and 9 (WAITING), nothing from G is returned, because 7 still
            // blocks 9. If 7 and 9 are both WAITING, only 7 is returned.
            string sql = @"SELECT q.TIF_QUEUE_ID, q.SERVICE_SYSTEM, q.SERVICE_NAME, q.SERVICE_VERSION, q.REQUEST, q.UUID,
                                   q.GROUP_IDENTIFIER, q.SEND_ATTEMPT_COUNT, q.FIRST_SEND_ATTEMPT, q.LAST_SEND_ATTEMPT, q.TIF_CIS_ERROR_ID
                            FROM tif_queue q
                            JOIN tif_queue_status s ON s.tif_queue_status_id = q.tif_queue_status_id AND s.code = 'WAITING'
                            WHERE NOT EXISTS (
                                SELECT qx.tif_queue_id FROM tif_queue qx
                                JOIN tif_queue_status sx ON sx.tif_queue_status_id = qx.tif_queue_status_id AND sx.code <> 'SUCCESS'
                                WHERE qx.tif_queue_id < q.tif_queue_id AND qx.group_identifier = q.group_identifier
                            )
                            ORDER BY q.tif_queue_id ASC";
            
            OracleCommand cmd = new OracleCommand(sql, conn);
            OracleDataAdapter da = new OracleDataAdapter(cmd);

            DataTable ret = new DataTable();
            // The connection is already open, so Fill leaves it open. It is closed by the Dispose
            // call in finally, also when Fill throws.
            try
            {
                da.Fill(ret);
            }
            finally
            {
                cmd.Dispose();
                da.Dispose();
                conn.Dispose();
            }

            return ret;
        }

        /// <summary>
        /// Returns waiting for response messages from tif_queue table
        /// </summary>
        /// <returns>result is DataTable with following columns: tif_queue_id, service_system, service_name, service_version, request, msgid, SEND_ATTEMPT_COUNT, last_send_attempt, tif_cis_error_id</returns>
        public static DataTable GetWaitingForResponseMessages()
        {
            OracleConnection conn = GetConnection();
    
            // Unlike GetWaitingMessages, this applies no per-group restriction. Every item
            // awaiting a response is returned, oldest id first.
            string sql = @"SELECT q.TIF_QUEUE_ID, q.SERVICE_SYSTEM, q.SERVICE_NAME, q.SERVICE_VERSION, q.REQUEST, q.MSGID,
                                   q.SEND_ATTEMPT_COUNT, q.LAST_SEND_ATTEMPT, q.TIF_CIS_ERROR_ID
                            FROM tif_queue q
                            JOIN tif_queue_status s ON s.tif_queue_status_id = q.tif_queue_status_id AND s.code = 'WAITING_FOR_RESPONSE'
                            ORDER BY q.tif_queue_id ASC";
            
            OracleCommand cmd = new OracleCommand(sql, conn);			
            OracleDataAdapter da = new OracleDataAdapter(cmd);

            DataTable ret = new DataTable();
            try
            {
                da.Fill(ret);
            }
            finally
            {
                cmd.Dispose();
                da.Dispose();
                conn.Dispose();
            }

            return ret;
        }

        /// <summary>
        /// Return all information about message in TIF queue table
        /// </summary>
        /// <returns>result is DataTable with following columns: tif_queue_id, group_identifier, request_description, created_at, last_send_attempt, entity_type_code, nazev, error_code, error_code_description</returns>
        public static DataRow GetMessageDetails(int tifQueueId)
        {
            OracleConnection conn = GetConnection();

            // Only one of the two subject joins can match, chosen by the entity type code. NVL
            // returns the group name for ESSK_GROUP and the subject name for ESSK_SUBJECT. For any
            // other type nazev is null.
            string sql = @"SELECT q.tif_queue_id, q.group_identifier, q.request_description,
                                   q.created_at, q.last_send_attempt, e.code AS entity_type_code, NVL(ms.nazev, zs.nazev) AS nazev, q.entity_id,
                                   err.error_code, err.description as error_code_description
                            FROM tif_queue q
                            JOIN tif_queue_status s ON s.tif_queue_status_id = q.tif_queue_status_id
                            JOIN tif_entity_type e ON e.tif_entity_type_id = q.tif_entity_type_id
                            LEFT JOIN mnozinovy_subjekt ms ON e.code = 'ESSK_GROUP' AND ms.subjekt_id = q.entity_id
                            LEFT JOIN zakladni_subjekt zs ON e.code = 'ESSK_SUBJECT' AND zs.subjekt_id = q.entity_id
                            LEFT JOIN tif_cis_error err ON err.tif_cis_error_id = q.tif_cis_error_id
                            WHERE q.tif_queue_id = " + tifQueueId.ToString();

            OracleCommand cmd = new OracleCommand(sql, conn);
            OracleDataAdapter da = new OracleDataAdapter(cmd);

            DataTable dt = new DataTable();

            try
            {
                da.Fill(dt);
            }
            finally
            {
                cmd.Dispose();
                da.Dispose();
                conn.Dispose();
            }

            DataRow ret = null;
            // This returns null when no queue item has the given id. The row returned still
            // belongs to the local DataTable.
            if (dt.Rows.Count > 0)
                ret = dt.Rows[0];

            return ret;
        }

        /// <summary>
        /// Returns state for specific group_identifier
        /// </summary>
        /// <param name="aGroupIdentifier">GCCID od které se hledá stav</param>
        /// <returns>1 pokud pro zadaný group_identifier existují nějaké zprávy ve stavu chyby nebo čekání. 0 pokud nejsou žádné, tedy vstup je volný</returns>
        public static int GetStateForGroupIdentifier(string aGroupIdentifier)
        {            
            int ret = 0;
            OracleConnection conn = GetConnection();
            try
            {
                // This is a read-only call, so no transaction is opened. The connection is still
                // closed in finally, whether the call succeeds or fails.
                OracleCommand cmd = new OracleCommand("TIF_QUEUE_PKG.GetStateForGroupIdentifier", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("aReturnValue", OracleDbType.Int32, ParameterDirection.ReturnValue);
                cmd.Parameters.Add("aGroupIdentifier", OracleDbType.Varchar2, aGroupIdentifier, ParameterDirection.Input);
                cmd.ExecuteNonQuery();
                ret = Convert.ToInt32(cmd.Parameters["aReturnValue"].Value.ToString());
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                conn.Close();
                conn.Dispose();
            }

            return ret;
        }

        /// <summary>
        /// Returns all TIF queue status
        /// </summary>
        /// <returns>result is DataTable with following columns: tif_queue_status_id, code, name</returns>
        public static DataTable GetTifQueueStatuses()
        {
            OracleConnection conn = GetConnection();

            // Rows come back ordered by tif_queue_status_id, so the list order follows the ids,
            // not the codes or names.
            string sql = @"SELECT s.tif_queue_status_id, s.code, s.name
                              FROM tif_queue_status s
                             ORDER BY s.tif_queue_status_id";

            OracleCommand cmd = new OracleCommand(sql, conn);
            OracleDataAdapter da = new OracleDataAdapter(cmd);

            DataTable ret = new DataTable();
            try
            {
                da.Fill(ret);
            }
            finally
            {
                cmd.Dispose();
                da.Dispose();
                conn.Dispose();
            }

            return ret;
        }

        /// <summary>
        /// Returns TIF queue log
        /// </summary>
        /// <returns>result is DataTable with following columns: tif_queue_id, group_identifier, send_attempt_count, request_description, created_at, last_send_attempt, status_name, status_code, entity_type_code, subjekt_nazev, skupina_nazev, entity_id, error_description</returns>
        public static DataTable GetTifQueue(int statusId)
        {
            OracleConnection conn = GetConnection();

            // This is an inner join on 'GCCID=' concatenated with subjekt_id. Queue rows whose
            // group_identifier has no matching mnozinovy_subjekt in that form are left out of the
            // log entirely. ERROR_DESCRIPTION is filled only for FAILED rows, even when another
            // status has a tif_cis_error_id set.
            string sql = @"SELECT q.tif_queue_id, q.group_identifier, q.send_attempt_count, q.request_description,
                                   q.created_at, q.last_send_attempt,
                                   s.name AS status_name, s.code AS status_code, e.code AS entity_type_code,
                                   zs.nazev AS subjekt_nazev, ms.nazev AS skupina_nazev,
                                   q.entity_id, decode(s.CODE, 'FAILED', err.description, null) AS ERROR_DESCRIPTION
                            FROM tif_queue q
                            JOIN tif_queue_status s ON s.tif_queue_status_id = q.tif_queue_status_id
                            JOIN tif_entity_type e ON e.tif_entity_type_id = q.tif_entity_type_id
                            LEFT JOIN tif_cis_error err ON err.TIF_CIS_ERROR_ID = q.TIF_CIS_ERROR_ID
                            JOIN mnozinovy_subjekt ms ON 'GCCID=' || ms.subjekt_id = q.group_identifier
                            LEFT JOIN zakladni_subjekt zs ON e.code = 'ESSK_SUBJECT' AND zs.subjekt_id = q.entity_id";

            // A statusId of zero or below adds no filter, so items in every status are listed. The
            // value is an int, so it is concatenated as digits only.
            if (statusId > 0)
                sql += " WHERE q.tif_queue_status_id = " + statusId.ToString();

            sql += " ORDER BY q.tif_queue_id DESC";

            OracleCommand cmd = new OracleCommand(sql, conn);
            OracleDataAdapter da = new OracleDataAdapter(cmd);

            DataTable ret = new DataTable();
            try
            {
                da.Fill(ret);
            }
            finally
            {
                cmd.Dispose();
                da.Dispose();
                conn.Dispose();
            }

            return ret;
        }

        /// <summary>
        /// Returns all TIF CIS errors
        /// </summary>
        /// <returns>result is DataTable with following columns: TIF_CIS_ERROR_ID, ERROR_CODE,DESCRIPTION,MAX_SEND_ATTEMP, SEND_TIME</returns>
        public static DataTable GetTifCISErrors()
        {
            OracleConnection conn = GetConnection();

            // There is no ORDER BY, so the row order of the result is not fixed.
            string sql = @"SELECT TIF_CIS_ERROR_ID, ERROR_CODE, DESCRIPTION, MAX_SEND_ATTEMP, SEND_TIME
                              FROM TIF_CIS_ERROR";

            OracleCommand cmd = new OracleCommand(sql, conn);
            OracleDataAdapter da = new OracleDataAdapter(cmd);

            DataTable ret = new DataTable();
            try
            {
                da.Fill(ret);
            }
            finally
            {
                cmd.Dispose();
                da.Dispose();
                conn.Dispose();
            }

            return ret;
        }

        /// <summary>
        /// Inserts requested TIF CIS error to database
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="maxSendAttempts"></param>
        /// <param name="sendTime"></param>
        /// <param name="description"></param>
        /// <returns></returns>
        public static int CreateNewTIFErrorType(string errorCode, int maxSendAttempts, int sendTime, string description)
        {
            int ret;
            OracleConnection conn = GetConnection();
            OracleTransaction trans = conn.BeginTransaction();
            try
            {
                OracleCommand cmd = new OracleCommand("TIF_QUEUE_PKG.CreateTIFErrorrType", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                // Description is added before the numeric arguments, unlike the method's own
                // parameter order. Because binding is positional, this order has to follow the
                // stored function's signature, not this method's.
                cmd.Parameters.Add("aReturnValue", OracleDbType.Int32, ParameterDirection.ReturnValue);
                cmd.Parameters.Add("aErrorCode", OracleDbType.Varchar2, errorCode, ParameterDirection.Input);
                cmd.Parameters.Add("aDescription", OracleDbType.Varchar2, description, ParameterDirection.Input);
                cmd.Parameters.Add("aMaxSendAttempts", OracleDbType.Int32, maxSendAttempts, ParameterDirection.Input);
                cmd.Parameters.Add("aSendTime", OracleDbType.Int32, sendTime, ParameterDirection.Input);
                cmd.ExecuteNonQuery();
                ret = Convert.ToInt32(cmd.Parameters["aReturnValue"].Value.ToString());
                trans.Commit();
            }
            catch (Exception e)
            {
                trans.Rollback();
                throw e;
            }
            finally
            {
                trans.Dispose();
                conn.Close();
                conn.Dispose();
            }

            return ret;
        }
    }
}
