using System;
using System.Threading.Tasks;

namespace VelreVan.Ui.PbxManage;

// Куда секция «устройства» отдаёт решения: она экран, а не хозяин потока.
// Why — показать причину, Toast — короткое сообщение, Revoked — доступ отозван,
// Changed — после правки хозяин перечитывает своё.
internal sealed record PmDeviceHost(
    Action<string> Why,
    Action<string> Toast,
    Action Revoked,
    Func<Task> Changed);
