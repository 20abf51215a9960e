/*
 * Wraps an object in a dynamic proxy that reaches its members through reflection, whether they are
 * public or not, instance or static. Each dynamic method call, member read or member write on the
 * proxy is looked up by name on the wrapped object's runtime type and then forwarded. A name that
 * is not found falls back to DynamicObject, which reports the member as missing. FromType builds
 * the wrapped object from a type name and constructor arguments.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace Mivatix
{
    /// <remarks>Very simple, only works with basic types and does not parse dynamic objects correctly.</remarks>
    public sealed class PrivateMemberAccessProxy : DynamicObject
    {
        private static readonly BindingFlags _Flags = BindingFlags.Instance | BindingFlags.Static
                                                                            | BindingFlags.Public |
                                                                            BindingFlags.NonPublic;

        private readonly object _Wrapped;

        public PrivateMemberAccessProxy(Object objectToAccess)
        {
            _Wrapped = objectToAccess;
        }

        public static object FromType(Assembly asm, string type, params object[] args)
        {
            // Matches on the simple type name and takes the first hit; if no type has that name,
            // First throws.
            var wrappedType = asm.GetTypes().First(item => item.Name == type);
            // The constructor is chosen from each argument's runtime type, so a null argument
            // throws at this point.
            var argTypes = args.Select(a => a.GetType());
            var constructor = wrappedType.GetConstructor(_Flags, null,
                argTypes.ToArray(), null
            );

            if (constructor != null)
            {
                return new PrivateMemberAccessProxy(constructor.Invoke(args));
            }

            // When no constructor takes those argument types, null is returned instead of a proxy.
            return null;
        }

        public override bool TryInvokeMember( InvokeMemberBinder binder, object[] args, out object result )
        {
            Type[] argTypes = null;

            try
            {
                argTypes = args.Select( a => a.GetType() ).ToArray();
            }
            catch ( Exception exception )
            {
                throw new ArgumentException("The type of one of the arguments could not be determined. Tip: don't pass null.", exception);
            }

            // Overloads are told apart only by the runtime types of the arguments passed.
            var method = _Wrapped.GetType().GetMethod( binder.Name, _Flags, null, argTypes, null );

            if ( method == null )
            {
                return base.TryInvokeMember( binder, args, out result );
            }

            result = method.Invoke( _Wrapped, args );

            return true;
        }

        public override bool TryGetMember( GetMemberBinder binder, out object result )
        {
            // A property wins over a field of the same name; fields are tried only when no
            // property matches.
            var property = _Wrapped.GetType().GetProperty( binder.Name, _Flags );

            if ( property == null )
            {
                var field = _Wrapped.GetType().GetField( binder.Name, _Flags );

                if ( field != null )
                {
                    result = field.GetValue( _Wrapped );

                    return true;
                }

                return base.TryGetMember( binder, out result );
            }

            result = property.GetValue( _Wrapped, null );

            return true;
        }

        public override bool TrySetMember( SetMemberBinder binder, object value )
        {
            var property = _Wrapped.GetType().GetProperty( binder.Name, _Flags );

            if ( property == null )
            {
                var field = _Wrapped.GetType().GetField( binder.Name, _Flags );

                if ( field != null )
                {
                    field.SetValue( _Wrapped, value );

                    return true;
                }

                return base.TrySetMember( binder, value );
            }

            property.SetValue( _Wrapped, value, null );

            return true;
        }
    }
}
