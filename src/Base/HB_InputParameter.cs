/*
 * Attributes that attach metadata to fields and properties: typed descriptive parameters read
 * through reflection, and the version from which a member takes part in binary data.
 */
using System;

namespace PELRILOR.Base{
#region for the constructor detection.

    [AttributeUsage(AttributeTargets.Field)]
    public class ReflectionParameterAttribute : Attribute
    {
		public InputParameterType type;
		public double version;
		public ReflectionParameter[] parameters;

		/// <summary>
		/// Arguments come in pairs, a ReflectionParameter.Type followed by its value. (Size, 3,
		/// DisplayName, "Speed") yields two parameters, and an odd trailing argument is dropped by
		/// the integer division.
		/// </summary>
		public ReflectionParameterAttribute(InputParameterType type, params object[] inparameters){
			this.type = type;
			this.parameters = new ReflectionParameter[inparameters.Length / 2];
			for(int i = 0; i < parameters.Length; i++){
				this.parameters[i] = new ReflectionParameter((ReflectionParameter.Type)inparameters[i * 2], inparameters[i * 2 + 1]);
			}
			this.version = 1.0;
		}
    }

	public class ReflectionParameter{
		public Type type;
		public object value;

		
		public ReflectionParameter(ReflectionParameter.Type type, object value){
			this.type = type;
			this.value = value;
		}

		public enum Type {
		    DisplayName,
		    Size,
		    MaxSize
		}
	}

#endregion

#region data reading and writing.

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class BinarizedFrom: Attribute{
		public int FromVersion;

		public BinarizedFrom(int fromVersion){
			FromVersion = fromVersion;
		}
	}

#endregion

}
