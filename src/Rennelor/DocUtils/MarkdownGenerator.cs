/*
 * Builds a Markdown template documenting the classes of the running assembly whose namespace
 * contains a given string. CreateMarkdown reflects over each matching type, collects its declared
 * public methods and fields into ClassDescription objects, and keeps a LibraryInfo attribute in a
 * static field. joinDescriptions then renders the namespace heading, that library info, an About
 * placeholder and one section per class. The text is written to the file named in the settings,
 * and prettifyTitle formats each method heading.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using System.Linq;
using System;
using Rennelor.Library;

namespace Rennelor.DocUtils
{
	[LibraryInfo("DocUtils", 1.0f, "Example", "Scans the public properties and methods of the given library and creates a template MD file - QX")]
	public static class MarkdownGenerator 
	{
		/// <summary>
		/// Written by CreateMarkdown and read by joinDescriptions, so it only means something
		/// during a CreateMarkdown call; it is reset to null at the start so a previous run's
		/// attribute is not printed for a namespace without one.
		/// </summary>
		static LibraryInfo libraryInfo;

		public static void CreateMarkdown( DocSettings settings ) 
		{
			libraryInfo = null;

			// Matching is by substring, so "Rennelor.Tools" also takes in
			// "Rennelor.Tools.Collections"; types with no namespace are dropped before Contains is
			// called.
			var namespaces = from t in Assembly.GetExecutingAssembly().GetTypes()
				where (t.IsClass && t.Namespace != null && t.Namespace.Contains(settings.nameSpace))
				select t;

			Type[] classLists = namespaces.ToList().ToArray();
			List<ClassDescription> descriptions = new List<ClassDescription>();

			int count = 0;

			foreach (var i in classLists) 
			{
				// Types whose full name has any of these markers are left out, e.g. a nested
				// delegate such as CustomWWW.PostLoadCallback, and so are the compiler's generated
				// classes (iterators, lambdas' closures).
				if (!i.FullName.Contains("c__Iterator") && !i.FullName.Contains("LoadCoroutine") && !i.FullName.Contains("PostLoadCallback") && !i.FullName.Contains("c__Anon") && !i.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false) ) 
				{
					ClassDescription classDescription = new ClassDescription();
					classDescription.name =  i.Name + ".cs";
					classDescription.fullName = i.FullName;

					// When several matching types carry LibraryInfo, each overwrites the last, so
					// the one met latest in GetTypes order is printed.
					if (Attribute.GetCustomAttribute(i, typeof(LibraryInfo)) != null) 
					{
						libraryInfo = ((LibraryInfo) Attribute.GetCustomAttribute(i, typeof(LibraryInfo)));
					}

					// DeclaredOnly leaves out inherited members; property accessors such as
					// get_Count are public methods too and so are listed, which prettifyTitle
					// marks.
					var members = i.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static);
					foreach (var j in members ) 
					{
						MethodDescription methodDescription = new MethodDescription();
						methodDescription.name = prettifyTitle(j.Name, j.GetParameters());

						var parameters = j.GetParameters();
						foreach (var k in parameters) 
						{
							// Generic type names carry a backtick and arity, so List`1 becomes
							// List1.
							var parameterName = k.ParameterType.Name.Replace("`", string.Empty);
							methodDescription.parameters.Add(k.Name, parameterName);
						}

						methodDescription.returnType = j.ReturnType.Name;
						classDescription.methodDescriptions.Add(methodDescription);
					}

					var fields = i.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static);
					foreach (var j in fields ) 
					{
						FieldDescription fieldDescription = new FieldDescription();
						fieldDescription.name = j.Name;
						fieldDescription.typeName = j.FieldType.Name;
						classDescription.fieldDescriptions.Add(fieldDescription);
					}

					descriptions.Add(classDescription);
					count++;
				}
			}
			// WriteAllText replaces any existing file at that path.
			File.WriteAllText ( settings.fileName, joinDescriptions(descriptions, settings.nameSpace));
		}

		/// <summary>
		/// Renders classes in list order; each method gets a bullet with its title, a line with the
		/// full class name plus title, one line per parameter and one for its return type, followed
		/// by the fields.
		/// </summary>
		static string joinDescriptions(List<ClassDescription> descriptions, string nameSpace) 
		{
			var fileText = new StringBuilder();
			// A row of '=' as long as the title makes a Markdown heading; "Rennelor.Tools" gets
			// 14.
			fileText.Append("\n" + nameSpace + "\n");
			int count = nameSpace.Length;
			for (int i = 0; i < count; i++ ) 
			{
				fileText.Append("=");
			}

			fileText.Append("\n");
			fileText.Append("***\n");

			if (libraryInfo == null) 
			{
				fileText.Append("\nError: No LibraryInfo attribute information\n");
			} 
			else 
			{
				fileText.Append("\n* Name: " + libraryInfo.Name);
				fileText.Append("\n* Version: " + libraryInfo.Version);
				fileText.Append("\n* Last Modified On Project: " + libraryInfo.CurrentProject);
				fileText.Append("\n* Developer Notes: " + libraryInfo.Notes + "\n");
				fileText.Append("\n");				
			}

			fileText.Append("About\n");
			fileText.Append("=====\n");
			fileText.Append("***\n");
			fileText.Append("(start typing here...)\n");
			fileText.Append("***\n");

			foreach (var classDescription in descriptions)
			{
				fileText.Append("\n" + classDescription.name + "\n");
				count = classDescription.name.Length;
				for (int i = 0; i < count; i++ ) 
				{
					fileText.Append("=");
				}

				fileText.Append("\n");

				foreach (var methodDescription in classDescription.methodDescriptions) 
				{
					fileText.Append("* `" + methodDescription.name + "` \n\t* *" + classDescription.fullName + "." + methodDescription.name + "*\n");
					foreach (var parameter in methodDescription.parameters) 
					{
						// Value holds the parameter's type name and Key its name, as added in
						// CreateMarkdown, giving e.g. "parameter **Int32** `count`".
						fileText.Append("\t* parameter **" + parameter.Value + "** `" + parameter.Key + "`\n");	
					}
					fileText.Append("\t* returns `" + methodDescription.returnType + "`\n");
				}

				foreach (var fieldDescription in classDescription.fieldDescriptions) 
				{
					fileText.Append("\n*" + fieldDescription.name + "* \n\t`" + fieldDescription.typeName + "`\n");
				}

				fileText.AppendLine("\n");

				fileText.Append("***\n");
			}
			return fileText.ToString();
		}

		/// <summary>
		/// get_Count becomes "(getter) Count"; Push with one parameter x becomes "Push(x)", and a
		/// method with no parameters gets "()". The get_ test is a substring match and Substring(4)
		/// cuts the first four characters.
		/// </summary>
		static string prettifyTitle(string title, ParameterInfo[] paramtrs) 
		{
			if (title.Contains("get_")) 
			{
				title = "(getter) " + title.Substring(4);
			} 
			else 
			{
				title += "(";
				for (int i = 0; i < paramtrs.Length; i++) 
				{
					if (i != 0) title += ", ";
					title += paramtrs[i].Name;
				}
				title += ")";
			}
			return title;
		}
	}
}
