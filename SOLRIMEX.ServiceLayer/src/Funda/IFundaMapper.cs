/*
 * Contract for mapping one funda element of a subscription into a flat row, either with all its
 * fields or with one given field value.
 */
using IDataAccessLayer.Funda;
using IDataAccessLayer.Spot;
using System;

namespace SOLRIMEX.ServiceLayer.Funda
{
    public interface IFundaMapper
    {
        object[] MapResult(Guid subscriptionId, FundaDataElement element);
        object[] MapResultForSpecificField(Guid subscriptionId, FundaDataElement element, FieldValue fieldValue);
    }
}
