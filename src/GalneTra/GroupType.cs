/*
 * Declares four group kinds with explicit values zero through three.
 */
namespace GalneTra;

public enum GroupType { IndividualToggle = 0, Choice = 1, OneOrNone = 2, Commands = 3 }
