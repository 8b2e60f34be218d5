using System.Diagnostics.CodeAnalysis;
using Garvora.Core.Json;
using VelreVan.Api;
using VelreVan.Api.Model;

namespace VelreVan.MyPlan;

public enum MyPlanSide
{
    Personal,

    Direct,
}

/// <summary>
/// An unset MyPlanProblem reads as Empty.
/// </summary>
public enum MyPlanProblem
{
    Empty,

    Paid,
}
