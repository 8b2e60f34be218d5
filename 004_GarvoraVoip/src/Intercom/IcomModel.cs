/*
 * Intercom enums: line probe outcome, link status, and staff or point role.
 */
namespace Garvora.Voip.Intercom;

public enum IcomLineProbe { Joined, Checked, Missed }

public enum IcomLinkStatus { Off, Connecting, Joined, Offline, Refused, Ended, AuthUnavailable }

public enum IcomRole { Staff, Point }
