/*
 * Checks the connection string given as the first argument, creates the tables and inserts each
 * NAME=PRICE argument through the Product_Insert procedure. It then prints every product, followed
 * by the rows that match the first name given. When a bool call returns false or a table call
 * returns null, the message in provider.Error is printed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using libDataProvider;

namespace Example
{
    /// --------------------------------------------------------------------------------
    /// <summary>
    /// Ví dụ dùng DataProvider: args[0] là chuỗi kết nối, mỗi tham số sau là TEN=GIA
    /// </summary>
    /// --------------------------------------------------------------------------------
    class Program
    {
        static void Main(string[] args)
        {
            DataProvider provider = new DataProvider(args[0]);

            // Opening and then closing at once only proves that the connection string works;
            // because of the short-circuit, CloseConnect runs only after OpenConnect has
            // succeeded.
            if (!provider.OpenConnect() || !provider.CloseConnect())
            {
                Console.WriteLine(provider.Error);
                return;
            }

            // The result is discarded; as the tests show, this variant throws SqlException on a
            // server error, so a failed CreateTables ends Main with that exception.
            provider.SqlExcuteNonQueryTest("CreateTables");

            for (int i = 1; i < args.Length; i++)
            {
                // A plain '=' split: with "Tea=2.5", product[0] is "Tea" and product[1] is "2.5",
                // and pieces after a second '=' are ignored.
                string[] product = args[i].Split('=');
                // A failed insert prints Error, and the loop goes on with the next argument.
                if (!provider.SqlExcuteNonQuery("Product_Insert", new SqlParameter("@Name", product[0]),
                    new SqlParameter("@Price", double.Parse(product[1], CultureInfo.InvariantCulture))))
                    Console.WriteLine(provider.Error);
            }

            Console.WriteLine("Product_GetAll:");
            Print(provider, provider.SqlExcuteQuery("Product_GetAll"));

            // Runs only when at least one product argument exists; with args "cs Tea=2.5 Coffee=3"
            // it looks up "Tea".
            if (args.Length > 1)
            {
                string name = args[1].Split('=')[0];
                Console.WriteLine("Product_GetByName " + name + ":");
                Print(provider, provider.SqlExcuteQueryPram("Product_GetByName", new SqlParameter("@Name", name)));
            }
        }

        /// --------------------------------------------------------------------------------
        /// <summary>
        /// In từng dòng của bảng, hoặc Error khi bảng là null
        /// </summary>
        /// --------------------------------------------------------------------------------
        static void Print(DataProvider provider, DataTable table)
        {
            if (table == null)
            {
                Console.WriteLine(provider.Error);
                return;
            }

            foreach (DataRow row in table.Rows)
                Console.WriteLine("  " + string.Join(", ", row.ItemArray));
        }
    }
}
