/*
 * Checks command properties at build time and fills in the name of the method they run. The
 * property name must end with "Command"; otherwise error MYXAM001 is reported and base setup is
 * skipped. With no ExecuteMethod set, the method name is the property name minus the suffix, or
 * that name plus "Async". The nested Serializer passes field handling to the base serializer and
 * builds instances through the protected constructor.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Xaml;
using PostSharp.Reflection;
using PostSharp.Serialization;
using System;
using System.Linq;
using System.Reflection;

/// <summary>
/// Purpose: PostSharp Command Attribute.
/// </summary>
namespace Utils 
{
    /// <summary>
    /// Points PostSharp at the nested Serializer, whose CreateInstance returns this derived type.
    /// </summary>
    [PostSharp.Serialization.SerializerAttribute( typeof( PostSharpCommandAttribute.Serializer ) )]
    public class PostSharpCommandAttribute : CommandAttribute
    {
        public override void CompileTimeInitialize( LocationInfo targetLocation, AspectInfo aspectInfo )
        {
            // Ordinal comparison, so the case must match: "saveCommand" passes but "SaveCOMMAND"
            // does not.
            if( ! targetLocation.Name.EndsWith( "Command", StringComparison.Ordinal ) )
            {
                Message.Write( MessageLocation.Of( targetLocation ), SeverityType.Error, "MYXAM001", "Command property \"" + targetLocation.Name + "\" name must end with \"Command\"." );
                return;
            }

            // An ExecuteMethod set explicitly is kept as is and is not checked here.
            if( string.IsNullOrWhiteSpace( this.ExecuteMethod ) )
            {
                // Example: "SaveCommand" gives "Save".
                this.ExecuteMethod  = targetLocation.Name.Substring( 0, targetLocation.Name.Length - "Command".Length );

                // Any member kind with the matching name counts, not only methods, whether static
                // or instance and of any access level.
                MemberInfo[]    aDeclarationsOnType     = targetLocation.DeclaringType.GetMembers(  BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic );

                if(  aDeclarationsOnType.FirstOrDefault( d => d.Name == this.ExecuteMethod ) == null )
                {
                    // The plain name wins when both exist, so "SaveAsync" is used only if no
                    // "Save" member is found.
                    if( aDeclarationsOnType.FirstOrDefault( d => d.Name == this.ExecuteMethod + "Async" ) == null )
                    {
                        Message.Write( MessageLocation.Of( targetLocation ), SeverityType.Error,  "MYXAM001", "\"" + this.ExecuteMethod + "\" method not found on type \"" + targetLocation.DeclaringType.FullName + "\", required for command \"" + targetLocation.Name + "\" implementation." );
                        return;
                    }

                    // With no error, this reassignment leaves ExecuteMethod holding the "Async"
                    // name for the base step.
                    this.ExecuteMethod = this.ExecuteMethod + "Async";
                }
            }

            // Reached only when the checks passed, so the base gets the resolved ExecuteMethod.
            base.CompileTimeInitialize( targetLocation, aspectInfo );
        }

        #region (De)Serialization

        public PostSharpCommandAttribute() { }

        /// <summary>
        /// CreateInstance calls this with a null context.
        /// </summary>
        protected PostSharpCommandAttribute( PortableFormatterConstructorContext context ) : base( context ) { }

        public new class Serializer : CommandAttribute.Serializer
        {
            /// <summary>
            /// Constructor for deserialization.
            /// </summary>
            public Serializer()
            {
            }

            /// <summary>
            /// Serializes the specified object.
            /// </summary>
            /// <param name="obj"></param>
            /// <param name="constructorArguments"></param>
            /// <param name="initializationArguments"></param>
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                // Writes only the base fields, because this class serializes no state of its own.
                base.SerializeObject( obj, constructorArguments, initializationArguments );

                PostSharpCommandAttribute   aCommandAttribute = (PostSharpCommandAttribute) obj;

            }

            /// <summary>
            /// Deserializes the object.
            /// </summary>
            /// <param name="obj"></param>
            /// <param name="initializationArguments"></param>
            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                // Reads back only the base fields, matching SerializeObject.
                base.DeserializeFields( obj, initializationArguments );

                PostSharpCommandAttribute   aCommandAttribute = (PostSharpCommandAttribute) obj;
            }

            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                // The constructor arguments are not read.
                return new PostSharpCommandAttribute( null );
            }
        }

        #endregion
    }
}
