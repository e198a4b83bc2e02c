/*
 * Sets a work record's priority: the EXPRESS location gives 10 even when the work is old,
 * otherwise creation more than 24 hours back gives 20, otherwise 50.
 */
using System;

namespace Dynamics.AX.Application
{
    public static class FenvilorWorkPriority
    {
        public static void assign(WHSWorkTable _work)
        {
        int priority = 50;

        if (_work.InventLocationId == "EXPRESS")
        {
            priority = 10;
        }
        else if (_work.CreatedDateTime < DateTime.UtcNow.AddHours(-24))
        {
            priority = 20;
        }

        _work.WorkPriority = priority;
        }
    }
}
