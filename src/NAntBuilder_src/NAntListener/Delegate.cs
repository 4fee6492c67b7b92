/*
 * Generic callback delegates taking zero to three arguments, used by the debug service events.
 */
namespace NAntBuilder.NAntListener
{
	public delegate void SimpleCallback();
	public delegate void ValueCallback<A>(A a);
	public delegate void PairCallback<A,B>(A a, B b);
	public delegate void TripleCallback<A,B,C>(A a, B b, C c);
}
