/*
 * One exported user record: identifier, title, alias, type, a flag, and creation and update times.
 * It is an item of EfaturaUsersExportPackage.Rows.
 */
using System;

namespace ZalraRix
{
    internal sealed class EfaturaUserRow
    {
        public int ID { get; set; }
        public string IDENTIFIER { get; set; }
        public string TITLE { get; set; }
        public string ALIAS { get; set; }
        public string TYPE { get; set; }
        public bool AKTIF { get; set; }
        public DateTime CREATEDATE { get; set; }
        public DateTime UPDATEDATE { get; set; }
    }
}
