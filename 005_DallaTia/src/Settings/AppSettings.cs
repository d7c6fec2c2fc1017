/*
 * Reads enum values from JSON without throwing, mapping unparseable or undefined names and numbers
 * to a fallback and writing values back as their names. AppThemeConverter fixes that fallback to
 * AppTheme.Dark. LibraryFolder pairs a directory path with a file name format, read through the
 * lenient converter, and tests whether a path lies inside that directory.
 */
using System.Text.Json.Serialization;
using DallaTia.Catalog;

namespace DallaTia.Settings;

public class LenientEnumConverter<TEnum>( TEnum fallback ) : JsonConverter<TEnum> where TEnum : struct, Enum
{
	/// <summary>
	/// The parameterless form lets the converter be named in a JsonConverter attribute, and its
	/// fallback is the enum's zero value.
	/// </summary>
	public LenientEnumConverter() : this( default ) { }

	public override TEnum Read( ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options )
	{
		switch ( reader.TokenType )
		{
			case System.Text.Json.JsonTokenType.String:
				// TryParse also accepts numeric text, so "7" parses even when 7 names no member,
				// and IsDefined then sends it to the fallback.
				return Enum.TryParse<TEnum>( reader.GetString(), ignoreCase: true, out var parsed ) && Enum.IsDefined( parsed )
					? parsed
					: fallback;

			case System.Text.Json.JsonTokenType.Number:
				if ( reader.TryGetInt32( out var asInt ) )
				{
					var fromInt = (TEnum)Enum.ToObject( typeof( TEnum ), asInt );
					return Enum.IsDefined( fromInt ) ? fromInt : fallback;
				}

				break;
		}

		// Unknown token — skip it so reading the next property doesn't start mid-value.
		reader.Skip();
		return fallback;
	}

	public override void Write( System.Text.Json.Utf8JsonWriter writer, TEnum value, System.Text.Json.JsonSerializerOptions options )
		=> writer.WriteStringValue( value.ToString() );
}

public sealed class AppThemeConverter() : LenientEnumConverter<AppTheme>( AppTheme.Dark );

public class LibraryFolder
{
	[JsonConverter( typeof( LenientEnumConverter<CatalogFileNameFormat> ) )]
	public CatalogFileNameFormat Format { get; set; }
	
	/// <summary>Directories are stored bare; every substring test below assumes a trailing separator so
	/// SongLibraries/Country doesn't also claim SongLibraries/Country-Western.</summary>
	[JsonIgnore]
	public string Prefix => Path.EndsWith( System.IO.Path.DirectorySeparatorChar )
		? Path
		: Path + System.IO.Path.DirectorySeparatorChar;
	
	/// <summary>
	/// The second test matches the folder itself written without a separator, as "Songs" against
	/// prefix "Songs/", so both forms count as contained.
	/// </summary>
	public bool Contains( string path )
		=> path.StartsWith( Prefix, StringComparison.OrdinalIgnoreCase ) ||
		   ( path + System.IO.Path.DirectorySeparatorChar ).Equals( Prefix, StringComparison.OrdinalIgnoreCase );
	
	public string Path { get; set; } = "";
}
