namespace VelreVan.Home;

/// The quick actions on the home screen.
public enum QuickKind { Dial, Colleagues, DndOn, DndOff, Home }

/// The notice shown beside the ring plan.
public enum RingPlanNotice { None, NotIncluded, GroupOnlyDirect }
