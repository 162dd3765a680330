using System;
using System.Text;

namespace Moonmail2 {
/// Ten-character base-32 join code. Nine random characters carry roughly 45 bits; the
/// last character is a relative-position check digit, which catches any one wrong
/// character and most adjacent transpositions (the common manual-entry mistakes).
public static class MM2OnlineCode {
	/// <summary>
	/// 32 symbols, leaving out I, L, O and U.
	/// </summary>
	public const string Alphabet="0123456789ABCDEFGHJKMNPQRSTVWXYZ";
	public const int RandomLength=9,Length=RandomLength+1;
	/// <summary>
	/// Luhn-style mod 32 check: working from the right, weights alternate 2,1 and each product adds
	/// its base-32 digits. For body "1": 2*1=2, and (32-2)%32=30 gives 'Y'. An unknown character
	/// returns '\0'.
	/// </summary>
	public static char Check(string body){int m=Alphabet.Length;int factor=2,sum=0;for(int i=body.Length-1;i>=0;i--){int v=Alphabet.IndexOf(body[i]);if(v<0)return '\0';int p=factor*v;factor=factor==2?1:2;sum+=p/m+p%m;}return Alphabet[(m-sum%m)%m];}
	public static string Normalize(string input){
		// The 32-character cap applies before separators are removed.
		if(string.IsNullOrEmpty(input)||input.Length>32)return null;
		var value=new StringBuilder(Length);
		foreach(char raw in input.ToUpperInvariant()){
			if(raw==' '||raw=='-'||raw=='\t')continue;
			char c=raw=='O'?'0':(raw=='I'||raw=='L')?'1':raw;
			if(Alphabet.IndexOf(c)<0)return null;
			value.Append(c);
		}
		if(value.Length!=Length)return null;
		string code=value.ToString();
		return Check(code.Substring(0,RandomLength))!=code[Length-1]?null:code;
	}
	/// <summary>
	/// null becomes "", any other length is returned unchanged, and a valid code is split 5-5 with
	/// a hyphen.
	/// </summary>
	public static string Format(string code){return code==null?"":code.Length!=Length?code:code.Substring(0,5)+"-"+code.Substring(5);}
}
}
