/*
 * Holds named script variables with a string, integer or boolean value, stored as the name, a type
 * tag string and the value. Read picks the subclass from the tag, and Write picks the tag from the
 * subclass, so the two must change together. Calling a getter that the subclass does not override
 * reports an error through Program.Throw and returns a fallback value.
 */
namespace SimpleAdventureGameMaker
{
	public class Variable
	{
		public static Variable Read(FileLiterater fl)
		{
			var name = fl.Read<string>();
			var type = fl.Read<string>();
			switch(type)
			{
				case TypeNameOfString:  return new VariableOfString (fl.Read<string>(),  name);
				case TypeNameOfInteger: return new VariableOfInteger(fl.Read<int>   (),  name);
				case TypeNameOfBoolean: return new VariableOfBoolean(fl.Read<bool>  (),  name);
		  default:
				    Program.Throw(new System.Exception("ファイル\"" + fl.Path + "\"を読み込み中、変数\"" + name + "\"が不明な型\"" + type + "\"で処理出来ませんでした。"));
					return null;
			}
		}
		
		public static void Write(FileLiterater fl, Variable variable)
		{
			fl.Write(variable.Name);
			// Each subclass writes its value with the matching FileLiterater primitive, so an
			// integer is stored as an Int32 and a boolean as one byte.
			if(variable is VariableOfString ) { fl.Write(TypeNameOfString);  fl.Write((variable as VariableOfString ).Data); }
			else if(variable is VariableOfInteger) { fl.Write(TypeNameOfInteger); fl.Write((variable as VariableOfInteger).Data); }
			else if(variable is VariableOfBoolean) { fl.Write(TypeNameOfBoolean); fl.Write((variable as VariableOfBoolean).Data); }
			else { Program.Throw(new System.Exception("変数\"" + variable.Name + "\"が、定義されていない型\"" + variable.GetType() + "\"で処理出来ませんでした。")); }
		}
		
		public const string TypeNameOfString  = "string" ;
		public const string TypeNameOfInteger = "integer";
		public const string TypeNameOfBoolean = "boolean";
		
		public string Name;
		
		public virtual string GetString()
		{
			Program.Throw(new System.NotImplementedException(GetType() + "は文字列に変換できません！"));
			return null;
		}
		
		public virtual int GetInteger()
		{
			Program.Throw(new System.NotImplementedException(GetType() + "は数値に変換できません！"));
			// int.MinValue is the fallback returned after the error is reported.
			return int.MinValue;
		}
		
		public virtual bool GetBoolean()
		{
			Program.Throw(new System.NotImplementedException(GetType() + "は真偽型に変換できません！"));
			return false;
		}
	}
	
	public class VariableOfString : Variable
	{
		public string Data;
		
		public override string GetString()
		{
			return Data;
		}
		
		public VariableOfString(string data, string name)
		{
			Data = data;
			Name = name;
		}
		
		/// <summary>
		/// The constructors without a name argument give the variable an empty name.
		/// </summary>
		public VariableOfString(string data)
			:this(data, "")
		{ }
	}
	
	public class VariableOfInteger : Variable
	{
		public int Data;
		
		public override string GetString()
		{
			return Data.ToString();
		}
		
		public override int GetInteger()
		{
			return Data;
		}
		
		public VariableOfInteger(int data, string name)
		{
			Data = data;
			Name = name;
		}
		
		public VariableOfInteger(int data)
			:this(data, "")
		{ }
	}
	
	public class VariableOfBoolean : Variable
	{
		public bool Data;
		
		public override string GetString()
		{
			// Booleans turn into the text True or False.
			return Data.ToString();
		}
		
		public override bool GetBoolean()
		{
			return Data;
		}
		
		public VariableOfBoolean(bool data, string name)
		{
			Data = data;
			Name = name;
		}
		
		public VariableOfBoolean(bool data)
			:this(data, "")
		{ }
	}
}
