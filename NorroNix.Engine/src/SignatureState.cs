namespace NorroNix.Engine;

// ----------------------------------------------------------------------------
// SIGNATURES -- what a check of a digital signature found.
// ----------------------------------------------------------------------------
/// <summary>The outcome of checking one signature.</summary>
public enum SignatureState { Valid, ValidButChangedSince, Invalid, CannotCheck }
