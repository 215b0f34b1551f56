/*
 * One page of exported user records as returned by the service: Rows carries the records, and
 * PageNumber, PageSize and HasMore tell whether another page follows.
 */
using System;
using System.Collections.Generic;

namespace ZalraRix
{
    /// <summary>Galravia API sayfa yanıtı.</summary>
    internal sealed class EfaturaUsersExportPackage
    {
        public int SchemaVersion { get; set; }
        public string SourceTable { get; set; }
        public string TargetTableHint { get; set; }
        public DateTime ExportedAtUtc { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public long? TotalRowCount { get; set; }
        public int RowCount { get; set; }
        public bool HasMore { get; set; }
        public List<EfaturaUserRow> Rows { get; set; }
    }
}
