using System;
using System.Data.SqlClient;
using System.Threading;
using System.Web;
using Instrumenter;

namespace WebExample
{
    /// <summary>
    /// A page that runs a database command inside the join points the profiler puts around
    /// ExecuteReader. The command reaches no database: its connection is never opened.
    /// </summary>
    public class OrdersHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            SqlCommand command = new SqlCommand("select id, total from orders where customer = 'ann'",
                new SqlConnection("Data Source=localhost;Initial Catalog=shop;Integrated Security=true"));
            Advisor.BeginJoinPoint(command, command.GetType().FullName + ".ExecuteReader");
            try
            {
                Thread.Sleep(50);
                command.ExecuteReader().Dispose();
            }
            catch (InvalidOperationException e)
            {
                context.Response.Write("No database here: " + e.Message + "\n");
            }
            finally
            {
                Advisor.EndJoinPoint();
            }
            context.Response.Write("orders page served\n");
        }
    }
}
