/*
 * Contract to test whether a time lies within given business hours. General business hours can
 * optionally be passed as well.
 */
using BraroLio.Shared.Database.Models;
using System;

namespace BraroLio.Shared.BusinessHoursNS
{
    public interface IBusinessHoursOperations
    {
        bool CheckIfWithinBusinessHours(BusinessHours businessHours, DateTime checkTime, BusinessHours generalBusinessHours = null);
    }
}
