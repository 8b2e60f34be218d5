
/*
 * A text lookup delegate taking a key and zero or more named pairs as arguments.
 */
namespace VelreVan.Manage.Pbx;

public delegate string PbxText(string key, params (string K, object V)[] args);
