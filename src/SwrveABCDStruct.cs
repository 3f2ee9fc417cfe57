using System;

/**
 * A struct that holds the 4 parameters that make up the hashing parameters
 * used in a hash function h(x) = (Ax+B) mod (likely prime) mod C. Primes are
 * large so normal arithmaetic functions would overflow, meaning we need
 * a larger number. Microsoft provides BigInteger for this in 4.0 but no such
 * luck with 3.5, so we also benefit from a quick class here to manipulate our
 * complex 64 bit values.
 */
struct SwrveABCDStruct
{
    // Initial upper and lower case hashing parameters
    public UInt32 A;
    /// <summary>
    /// All four are unsigned 32-bit values. A product such as A times a 32-bit x needs 64 bits.
    /// </summary>
    public UInt32 B;
    public UInt32 C;
    public UInt32 D;
}
