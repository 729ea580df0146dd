/*
 * Reads every worksheet of a spreadsheet file with ExcelDataReader and flattens all cells into one
 * list of strings, row by row, while echoing each row to the console. It also declares two plain
 * data classes for a request body that carries a list of role and content messages.
 */
using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using ExcelDataReader;

namespace TransApp.Core.Service.impl
{
    public class ContractReader: IContractReader
    {
       
        public List<string> WhatsAppReader(string path)
        {
            List<string> list = new List<string>();
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance); // ExcelDataReader 读 xls 需要代码页

            using (var stream = File.Open(path, FileMode.Open, FileAccess.Read))
            {
                using (var reader = ExcelReaderFactory.CreateReader(stream))
                {
                    // The do/while over NextResult walks every worksheet, and all cells go into
                    // the same flat list with no row or sheet marker. For example, two sheets with
                    // two rows of three cells each give twelve entries.
                    do
                    {
                        while (reader.Read())
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                var value = reader.GetValue(i);
                                Console.Write(value + "\t"); // 输出每个单元格的值


                                // Empty cells come back as null and are stored as empty strings,
                                // so each row always adds exactly FieldCount entries.
                                list.Add(value?.ToString() ?? string.Empty);// 输出每个单元格的值
                            }
                            Console.WriteLine(); // 每行数据后换行
                        }
                    } while (reader.NextResult());
                }

                return list;

            }
        }
    }

    public class OpenaiData
    {
        public string appType { get; set; }
        /// <summary>
        /// The list starts out empty rather than null, so callers can add messages right away;
        /// stream defaults to true.
        /// </summary>
        public List<message> messages { get; set; } = new List<message>();
        public bool stream { get; set; } = true;
        public string langTarget { get; set; }

        public string model { get; set; }
        public string text { get; set; }
    }
    public class message 
    {
        public string role { get; set; }
        public string content { get; set; }
    }
}
