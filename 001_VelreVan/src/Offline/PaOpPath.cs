/*
 * Declares the two paths an operation can take: Pbx or Cloud.
 */
namespace VelreVan.Offline;

public enum PaOpPath { Pbx, Cloud }
