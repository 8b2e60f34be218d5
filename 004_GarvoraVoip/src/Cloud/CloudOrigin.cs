namespace Garvora.Voip.Cloud;

/// <summary>
/// Происхождение облачной сессии: канал сборки, страница и ответвление дистрибутива.
/// </summary>
public sealed record CloudOrigin(string Channel, string Page, string Branch);
