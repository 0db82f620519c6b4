/*
 * Keeps, for each object key, a credit naming the player whose touch set it moving. Remember
 * records a credit, Get returns it and deletes any that has expired or passed the hop limit, and
 * Transfer copies a live credit from one key to another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SolbeRel
{
	public sealed class EnvironmentalCausality
	{
		public void Clear()
		{
			causes.Clear();
		}

		public void Forget(string key)
		{
			if (key != null) causes.Remove(key);
		}

		/// <summary>
		/// Each key holds one credit, and a new Remember on a key replaces the old one.
		/// </summary>
		readonly Dictionary<string,CauseCredit> causes = new Dictionary<string,CauseCredit>();
		public const double Window = 12.0;

		public CauseCredit Remember(string key, int player, DeathCause kind, double now, double lifetime = Window)
		{
			if (string.IsNullOrEmpty(key) || player < 0 || double.IsNaN(now) || double.IsInfinity(now)) return null;
			// Lifetime is clamped to the range 0 to Window, so with now=100 and lifetime=30 the
			// credit expires at 112. Origin ties the credit to this one touch.
			var c=new CauseCredit{PlayerId=player,Kind=kind,Started=now,Expires=now+Math.Max(0,Math.Min(Window,lifetime)),Origin=key+":"+player+":"+now.ToString("R",CultureInfo.InvariantCulture)};
			causes[key]=c; return c;
		}

		public CauseCredit Get(string key, double now)
		{
			CauseCredit c;
			if(key==null || !causes.TryGetValue(key,out c)) return null;
			if(now>c.Expires || c.Hops>12){causes.Remove(key);return null;}
			return c;
		}

		public bool Transfer(string source, string target, double now, bool chain=true)
		{
			var c=Get(source,now); if(c==null || source==target || c.Hops>=12 || string.IsNullOrEmpty(target)) return false;
			CauseCredit existing=Get(target,now);
			// A newer credit on the target, or one from the same touch, is never overwritten.
			if(existing!=null && (existing.Origin==c.Origin || existing.Started>c.Started)) return false;
			causes[target]=new CauseCredit{PlayerId=c.PlayerId,Hops=c.Hops+1,Kind=chain?DeathCause.ChainReaction:c.Kind,Started=c.Started,Expires=c.Expires,Origin=c.Origin};
			return true;
		}
	}
}
