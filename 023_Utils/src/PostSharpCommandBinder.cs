/*
 * Scans the target's ICommand properties for a CommandAttribute and lets the attribute resolve its
 * member names, which are then looked up by reflection. Each match is wrapped in a BoundCommand
 * and stored through the property's setter or, for a get-only auto-property, through its backing
 * field. BoundCommand calls those members by reflection and raises CanExecuteChanged on every
 * PropertyChanged of the target.
 */
using PostSharp.Aspects;
using PostSharp.Patterns.Xaml;
using PostSharp.Reflection;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

namespace Utils
{
    /// <summary>
    /// Does at run time what PostSharp's weaving did for [Command] and [PostSharpCommand] properties:
    /// "XCommand" gets a command that calls X() or XAsync(), and asks CanExecuteMethod or CanX.
    /// Call once from the constructor of a class that has such properties.
    /// </summary>
    public static class PostSharpCommandBinder
    {
        /// <summary>
        /// Static and non-public members are included, so private command properties and static
        /// can-execute members are found.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static void BindCommands( object target )
        {
            foreach( var property in target.GetType().GetProperties( Members ).Where( p => p.PropertyType == typeof( ICommand ) ) )
            {
                var attribute = property.GetCustomAttribute<CommandAttribute>( true );
                // A property that already holds a command is left alone, so a second call changes
                // nothing.
                if( attribute == null || property.GetValue( target ) != null )
                    continue;

                // Runs before ExecuteMethod and CanExecuteMethod are read, so the attribute can
                // fill them in for this property.
                attribute.CompileTimeInitialize( new LocationInfo( property ), new AspectInfo() );
                var execute = FindMember( property.DeclaringType, attribute.ExecuteMethod ) as MethodInfo;
                if( execute == null )
                    continue;

                var command = new BoundCommand( target, execute, FindMember( property.DeclaringType, attribute.CanExecuteMethod ) );
                var backingField = property.DeclaringType.GetField( "<" + property.Name + ">k__BackingField", Members );
                // A setter of any visibility is used first; without one, the backing field named
                // the way C# names an auto-property's field is written, and if neither exists
                // nothing is stored.
                if( property.GetSetMethod( true ) != null )
                    property.SetValue( target, command );
                else
                    backingField?.SetValue( target, command );
            }
        }

        private static MemberInfo FindMember( Type type, string name )
        {
            // A null or empty name gives null, which BoundCommand treats as always executable.
            return string.IsNullOrEmpty( name ) ? null : type.GetMember( name, Members ).FirstOrDefault();
        }

        private class BoundCommand : ICommand
        {
            private readonly object target;
            private readonly MethodInfo execute;
            private readonly MemberInfo canExecute;

            public BoundCommand( object target, MethodInfo execute, MemberInfo canExecute )
            {
                this.target = target;
                this.execute = execute;
                this.canExecute = canExecute;
                // Raised for any property change of the target, not only for the property that
                // CanExecute reads.
                if( canExecute != null && target is INotifyPropertyChanged notifier )
                    notifier.PropertyChanged += ( s, e ) => CanExecuteChanged?.Invoke( this, EventArgs.Empty );
            }

            public event EventHandler CanExecuteChanged;

            public bool CanExecute( object parameter )
            {
                // A property or method result must be a bool or the cast throws; any other member
                // kind, such as a field, falls through to true.
                switch( canExecute )
                {
                    case PropertyInfo property:
                        return (bool) property.GetValue( target );
                    case MethodInfo method:
                        return (bool) method.Invoke( target, Arguments( method, parameter ) );
                    default:
                        return true;
                }
            }

            public void Execute( object parameter )
            {
                execute.Invoke( target, Arguments( execute, parameter ) );
            }

            private static object[] Arguments( MethodInfo method, object parameter )
            {
                // A method with parameters gets exactly the one command parameter; a method with
                // two or more makes Invoke throw.
                return method.GetParameters().Length == 0 ? new object[ 0 ] : new[] { parameter };
            }
        }
    }
}
