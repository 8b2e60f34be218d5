/*
 * Enums for a plan side and its problem kinds, Empty or Paid.
 */
using System.Diagnostics.CodeAnalysis;
using VelreVan.Api;

namespace VelreVan.MyPlan;

public enum MyPlanSide
{
    Personal,

    Direct,
}

public enum MyPlanProblem
{
    Empty,

    Paid,
}
