/*
 * Keeps one service's status row in the IntDevServe table up to date. IntDevServeMo loads the row
 * whose name matches the DorbeBex enum into the static moCurr, and the other methods read and
 * write rows through SQL with parameters. Run and RunEnd set a time and a status text on a model
 * and write the whole row back by ID. Runing changes the status by service name and uses the
 * database clock. Add creates a row and returns its identity. The two GetModel overloads read a
 * row and build the model through RowToModel. Run and RunEnd do nothing when the model is null, so
 * passing moCurr before it is loaded is harmless.
 */
using DBUtility;
using DorbeBex.Model;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace DorbeBex.BLL
{
    /// <summary>
    /// IntDevServe
    /// </summary>
    public class IntDevServe
    {

        /// <summary>
        /// 当前服务运行状态
        /// </summary>
        public static Model.IntDevServe moCurr = null;


        #region  运行状态

        /// <summary>
        /// 获取设备运行状态
        /// </summary>
        public static void IntDevServeMo()
        {
            // Loads the status row whose ServeName equals the DorbeBex enum name. moCurr stays
            // null if no such row exists.
            moCurr = GetModel(Model.IntDevServeEnum.DorbeBex.ToString());
        }

        #endregion

        #region  BasicMethod

        /// <summary>
        /// 增加一条数据
        /// </summary>
        public static int Add(Model.IntDevServe model)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("insert into IntDevServe(");
            strSql.Append("ServeName,ServeDes,ServePath,ServeStatu,StartTime,EndTime,IsEnable,SpanTime");
            strSql.Append(") values (");
            strSql.Append("@ServeName,@ServeDes,@ServePath,@ServeStatu,@StartTime,@EndTime,@IsEnable,@SpanTime");
            strSql.Append(") ");
            // The second statement in the batch returns the identity of the new row, and GetSingle
            // reads it back as one value.
            strSql.Append(";select @@IDENTITY");
            SqlParameter[] parameters = {
					new SqlParameter("@ServeName", SqlDbType.NVarChar,50){Value = model.ServeName},
					new SqlParameter("@ServeDes", SqlDbType.NVarChar,100){Value = model.ServeDes},
					new SqlParameter("@ServePath", SqlDbType.NVarChar,100){Value = model.ServePath},
					new SqlParameter("@ServeStatu", SqlDbType.NVarChar,100){Value = model.ServeStatu},
					new SqlParameter("@StartTime", SqlDbType.DateTime){Value = model.StartTime},
					new SqlParameter("@EndTime", SqlDbType.DateTime){Value = model.EndTime},
					new SqlParameter("@IsEnable", SqlDbType.Bit,1){Value =  model.IsEnable},
					new SqlParameter("@SpanTime", SqlDbType.Int,4){Value = model.SpanTime}};
            object obj = DbHelperSQL.GetSingle(strSql.ToString(), parameters);
            if (obj == null)
            {
                // 0 tells the caller that no identity was read, even if the insert itself went
                // through.
                return 0;
            }
            else
            {
                // @@IDENTITY comes back as a SQL numeric value, and Convert.ToInt32 throws
                // OverflowException if it is larger than Int32.MaxValue.
                return Convert.ToInt32(obj);
            }
        }
        /// <summary>
        /// 更新一条数据
        /// </summary>
        public static bool Update(Model.IntDevServe model)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("update IntDevServe set ");
            strSql.Append(" ServeName = @ServeName , ");
            strSql.Append(" ServeDes = @ServeDes , ");
            strSql.Append(" ServePath = @ServePath , ");
            strSql.Append(" ServeStatu = @ServeStatu , ");
            strSql.Append(" StartTime = @StartTime , ");
            strSql.Append(" EndTime = @EndTime , ");
            strSql.Append(" IsEnable = @IsEnable , ");
            strSql.Append(" SpanTime = @SpanTime  ");
            // The row is found by model.ID alone. Every other column is overwritten with the
            // model's current values, so a model built by hand must carry all fields, not only the
            // ones being changed.
            strSql.Append(" where ID=@ID ");
            SqlParameter[] parameters = {
					new SqlParameter("@ID", SqlDbType.Int,4){Value = model.ID},
					new SqlParameter("@ServeName", SqlDbType.NVarChar,50){Value = model.ServeName},
					new SqlParameter("@ServeDes", SqlDbType.NVarChar,100){Value = model.ServeDes},
					new SqlParameter("@ServePath", SqlDbType.NVarChar,100){Value = model.ServePath},
					new SqlParameter("@ServeStatu", SqlDbType.NVarChar,100){Value = model.ServeStatu},
					new SqlParameter("@StartTime", SqlDbType.DateTime){Value = model.StartTime},
					new SqlParameter("@EndTime", SqlDbType.DateTime){Value = model.EndTime},
					new SqlParameter("@IsEnable", SqlDbType.Bit,1){Value = model.IsEnable},
					new SqlParameter("@SpanTime", SqlDbType.Int,4){Value = model.SpanTime}};
            int rows = DbHelperSQL.ExecuteSql(strSql.ToString(), parameters);
            // If the ID matches no row, nothing is changed and the method returns false. No row is
            // inserted in that case.
            if (rows > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Updates every row with this service name. EndTime is set from the database server's
        /// clock, not the local one.
        /// </summary>
        public static bool Update(string ServeName, string ServeStatu)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("update IntDevServe set ");

            strSql.Append(" ServeStatu = @ServeStatu , ");
            strSql.Append(" EndTime = getdate()  ");
            strSql.Append(" where ServeName=@ServeName ");
            SqlParameter[] parameters = {					
					new SqlParameter("@ServeName", SqlDbType.NVarChar,50){Value = ServeName},				
					new SqlParameter("@ServeStatu", SqlDbType.NVarChar,100){Value = ServeStatu}};
            // If no row has this name, nothing is written and false is returned. Add has to create
            // the row first.
            int rows = DbHelperSQL.ExecuteSql(strSql.ToString(), parameters);
            if (rows > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }



        /// <summary>
        /// 得到一个对象实体
        /// </summary>
        public static Model.IntDevServe GetModel(int ID)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select ID, ServeName, ServeDes, ServePath, ServeStatu, StartTime, EndTime, IsEnable, SpanTime  ");
            strSql.Append("  from IntDevServe ");
            strSql.Append(" where ID=@ID");
            SqlParameter[] parameters = {
					new SqlParameter("@ID", SqlDbType.Int,4)			};
            parameters[0].Value = ID;


            DataSet ds = DbHelperSQL.Query(strSql.ToString(), parameters);
            // Only the first row is used. ID is expected to pick out a single row.
            if (ds.Tables[0].Rows.Count > 0)
            {
                return RowToModel(ds.Tables[0].Rows[0]);
            }
            else
            {
                return null;
            }
        }

        public static Model.IntDevServe GetModel(string ServeName)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select ID, ServeName, ServeDes, ServePath, ServeStatu, StartTime, EndTime, IsEnable, SpanTime  ");
            strSql.Append("  from IntDevServe ");
            strSql.Append(" where ServeName=@ServeName");
            SqlParameter[] parameters = {
					new SqlParameter("@ServeName", SqlDbType.NVarChar,100){Value = ServeName}};


            DataSet ds = DbHelperSQL.Query(strSql.ToString(), parameters);
            // If several rows share the name, only the first is returned, and without ORDER BY the
            // database decides which one that is.
            if (ds.Tables[0].Rows.Count > 0)
            {
                return RowToModel(ds.Tables[0].Rows[0]);
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// 得到一个对象实体
        /// </summary>
        public static Model.IntDevServe RowToModel(DataRow dr)
        {
            Model.IntDevServe model = new Model.IntDevServe();
            // Empty column values are skipped, which leaves the model's defaults in place.
            // IsEnable is true only for "1" or any casing of "true".
            if (dr["ID"].ToString() != "")
            {
                // A database NULL gives "" from ToString, so that column is skipped. Text that is
                // not a number makes int.Parse throw.
                model.ID = int.Parse(dr["ID"].ToString());
            }
            // Text columns are copied even when they are NULL, and in that case they become "".
            model.ServeName = dr["ServeName"].ToString();
            model.ServeDes = dr["ServeDes"].ToString();
            model.ServePath = dr["ServePath"].ToString();
            model.ServeStatu = dr["ServeStatu"].ToString();
            if (dr["StartTime"].ToString() != "")
            {
                // The date is turned into text and parsed back in the current culture. Default
                // DateTime text holds only whole seconds, so 10:00:00.500 comes back as 10:00:00.
                model.StartTime = DateTime.Parse(dr["StartTime"].ToString());
            }
            if (dr["EndTime"].ToString() != "")
            {
                model.EndTime = DateTime.Parse(dr["EndTime"].ToString());
            }
            if (dr["IsEnable"].ToString() != "")
            {
                if ((dr["IsEnable"].ToString() == "1") || (dr["IsEnable"].ToString().ToLower() == "true"))
                {
                    model.IsEnable = true;
                }
                else
                {
                    model.IsEnable = false;
                }
            }
            if (dr["SpanTime"].ToString() != "")
            {
                model.SpanTime = int.Parse(dr["SpanTime"].ToString());
            }
            return model;
        }

        /// <summary>
        /// 获得数据列表
        /// </summary>
        public static DataSet GetList(string strWhere)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select * ");
            strSql.Append(" FROM IntDevServe ");
            // strWhere is pasted into the SQL as written, and a null value throws on Trim.
            if (strWhere.Trim() != "")
            {
                strSql.Append(" where " + strWhere);
            }
            // Every column is returned as a raw DataSet, with no conversion through RowToModel.
            return DbHelperSQL.Query(strSql.ToString());
        }

        #endregion  BasicMethod

        //运行状态设置
        public static void Run(Model.IntDevServe model)
        {
            // Failures are swallowed, so the service keeps running even when its status row cannot
            // be updated.
            try
            {
                if (model != null)
                {
                    // StartTime is taken from the local machine's clock, while Update(string,
                    // string) uses the database server's clock. The two times can drift apart.
                    model.StartTime = DateTime.Now;
                    model.ServeStatu = "运行中";
                    // The bool result is discarded, so a model whose ID matches no row changes
                    // nothing and no error is raised. EndTime and all other fields are written
                    // back as the model holds them.
                    IntDevServe.Update(model);
                }
            }
            catch (Exception ex)
            { }
        }

        //运行关闭状态设置
        public static void RunEnd(Model.IntDevServe model)
        {
            try
            {
                if (model != null)
                {
                    // StartTime is left as the model holds it, so the row keeps the start time set
                    // by Run when the same model object is passed to both methods.
                    model.EndTime = DateTime.Now;
                    model.ServeStatu = "结束服务";
                    IntDevServe.Update(model);
                }
            }
            catch (Exception ex)
            { }
        }

        //运行状态中
        public static void Runing(string ServeName, string ServeStatu)
        {
            try
            {
                // The result is ignored and exceptions are swallowed, so a service name with no
                // row leaves the table unchanged without any sign to the caller.
                IntDevServe.Update(ServeName, ServeStatu);
            }
            catch (Exception ex)
            { }
        }
    }
}
