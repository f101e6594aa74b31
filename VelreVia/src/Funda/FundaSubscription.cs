/*
 * Ties a fundamentals request's server subscription to its FundaEntity. The base Subscription
 * keeps the Guid, formula cell, insert position and value range, and Entity exposes the stored
 * FundaEntity as a DataEntity.
 */
using System;
using VelreVia.Excel;
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Funda;

namespace VelreVia.Funda
{
    /// <summary>
    /// Subscription that carries the FundaEntity built by ExcelFundaRequest.ToSubscription.
    /// </summary>
    public class FundaSubscription : Subscription
    {
        private readonly FundaEntity _fundaEntity;

        /// <summary>
        /// The arguments are passed to the base in the base's order, with the Guid moved after the
        /// value range.
        /// </summary>
        public FundaSubscription(int requestId, Guid subscriptionGuid, CellPointer formulaCellPointer,
            CellPointer currentInsertCellPointer, FundaEntity fundaEntity, RangePointer fullValueRange, bool valuesOutOfFromToDateScope)
            : base(requestId, formulaCellPointer, currentInsertCellPointer, fullValueRange, subscriptionGuid, valuesOutOfFromToDateScope)
        {
            _fundaEntity = fundaEntity;
        }

        public override DataEntity Entity => _fundaEntity;
    }
}
