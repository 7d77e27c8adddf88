/*
 * Lists the states a saved access token can be in.
 */
namespace Artisync.ViewModels;

public enum TokenStatus { Absent, Unknown, Valid, Invalid, Offline }
