/*
 * Pairs a table transformation with the function that maps a parent entity to the ranges of this
 * table to process.
 */
using System;
using System.Collections.Generic;
using WelteLio.Backup.Interfaces;

namespace WelteLio.Backup.Impl
{
    public class TableTransformationTask
    {
        public TableTransformation TableTransformation { get; set; }
        public Func<BackupEntity, IEnumerable<ITableRange>> GetRanges { get; set; }
    }
}
