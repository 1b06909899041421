/*
 * Wraps any managed value in a Java.Lang.Object so Java-typed APIs can carry it.
 */
using Java.Lang;

namespace WelriRia
{
    public class JavaObjectHolder<T> : Object
    {
        public readonly T Value;

        public JavaObjectHolder(T value)
        {
            Value = value;
        }
    }
}
