
namespace VelreVan.Manage.Pbx
{
    // The confirmation from a successful staff create: the created operator plus its SIP
    // identity. The password is held as a PbxSecret handle, so ToString shows only the mask;
    // the caller owns the handle and should wipe it when done.
    public sealed record PbxAddedOperator(
        PbxStaffOp Operator,
        PbxSecret Password,
        string Login,
        string Server,
        string Domain,
        int? Port,
        string Transport);
}
