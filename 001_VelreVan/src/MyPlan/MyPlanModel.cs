namespace VelreVan.MyPlan;

/// Which of the caller's own paths is being edited.
public enum MyPlanSide { Personal, Direct }

/// Something the editor must resolve before Save.
public enum MyPlanProblem { Empty, Paid }
