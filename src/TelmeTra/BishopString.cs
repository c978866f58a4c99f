/*
 * Wraps a StringBuilder as a mutable string whose wasEverModified flag records whether any edit
 * added or removed text since construction or the last Recycle. Appends come as typed overloads,
 * with chaining forms and + operators that change the left operand in place rather than building a
 * new string. The InPlace, IntoStringBuilder and Trim methods edit the current builder, while
 * plain Replace and Remove work on a copy. Equality and hashing go by ordinal text content, and
 * EqualsByRef compares identity.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Object = UnityEngine.Object;

namespace TelmeTra
{
    public class BishopString
    {
        /// <summary>
        /// This is the backing text buffer that every edit goes through; SetInternalData and the
        /// InPlace methods can swap it for another builder.
        /// </summary>
        private StringBuilder inner;

        /// <summary>
        /// Every constructor starts with the flag false, so initial content never counts as a
        /// modification.
        /// </summary>
        public BishopString()
        {
            wasEverModified = false;
            inner = new StringBuilder();
        }
        public BishopString(int preAllocChars)
        {
            wasEverModified = false;
            inner = new StringBuilder(preAllocChars);
        }
        public BishopString(string content)
        {
            wasEverModified = false;
            inner = new StringBuilder(content);
        }
        public BishopString(string content, int preAllocChars)
        {
            wasEverModified = false;
            inner = new StringBuilder(content,preAllocChars);
        }
        public BishopString(StringBuilder sb)
        {
            wasEverModified = false;
            // A null builder falls back to an empty one. A non-null builder is adopted as it is,
            // so later edits here also show in the caller's builder.
            inner = sb ?? new StringBuilder();
        }
        public BishopString(BishopString other)
        {
            wasEverModified = false;
            // The other instance's text is copied with its capacity requested; "ab" with capacity
            // 16 gives a new builder holding "ab", sized to at least 16 and independent of the
            // source.
            inner = other == null  ?  new StringBuilder()  :  new StringBuilder(other.ToString(),other.inner.Capacity);
        }

        /// <summary>
        /// Construction and Recycle leave this false; an edit that adds or removes text sets it.
        /// </summary>
        public bool wasEverModified { get; private set; }

        // --- recycle ---

        public virtual void Recycle()
        {
            // Clear_Internal drops the text but keeps the allocated capacity, and the flag is then
            // reset, so a recycled instance reads as never modified.
            Clear_Internal();
            wasEverModified = false;
        }
        /// <summary>
        /// Each typed Recycle overload clears and then appends straight to the buffer, not through
        /// Append, so the flag stays false even though the instance now holds text.
        /// </summary>
        public virtual void Recycle(string str)
        {
            Recycle();
            inner.Append(str);
        }
        public virtual void Recycle(short s)
        {
            Recycle();
            inner.Append(s);
        }
        public virtual void Recycle(int i)
        {
            Recycle();
            inner.Append(i);
        }
        public virtual void Recycle(long l)
        {
            Recycle();
            inner.Append(l);
        }
        public virtual void Recycle(ushort us)
        {
            Recycle();
            inner.Append(us);
        }
        public virtual void Recycle(uint ui)
        {
            Recycle();
            inner.Append(ui);
        }
        public virtual void Recycle(ulong ul)
        {
            Recycle();
            inner.Append(ul);
        }
        public virtual void Recycle(float f)
        {
            Recycle();
            inner.Append(f);
        }
        public virtual void Recycle(double d)
        {
            Recycle();
            inner.Append(d);
        }
        public virtual void Recycle(decimal d)
        {
            Recycle();
            inner.Append(d);
        }
        public virtual void Recycle(bool b)
        {
            Recycle();
            inner.Append(b);
        }
        public virtual void Recycle(Enum e)
        {
            Recycle();
            inner.Append(e);
        }
        public virtual void Recycle(byte b)
        {
            Recycle();
            inner.Append(b);
        }
        public virtual void Recycle(sbyte sb)
        {
            Recycle();
            inner.Append(sb);
        }
        public virtual void Recycle(char c)
        {
            Recycle();
            inner.Append(c);
        }
        public virtual void Recycle(char[] c)
        {
            Recycle();
            inner.Append(c);
        }
        public virtual void Recycle(object o)
        {
            Recycle();
            inner.Append(o);
        }

        /// <summary>
        /// GetLength, GetCapacity and GetMaxCapacity pass straight through to the buffer.
        /// </summary>
        public int GetLength()
        {
            return inner.Length;
        }
        public int GetCapacity()
        {
            return inner.Capacity;
        }
        public int GetMaxCapacity()
        {
            return inner.MaxCapacity;
        }
        public int EnsureCapacity(int capacity)
        {
            // The return value is the resulting capacity, which may be larger than requested.
            return inner.EnsureCapacity(capacity);
        }

        public void SetInternalData(StringBuilder sb) // should only call this function if you REALLY know what you're doing
        {
            // A non-null builder replaces the buffer outright and the flag is overwritten: true
            // when it is a different object, even with identical text, and false for the same
            // object, even if it was true before. Null instead clears the current buffer through
            // Clear.
            if(sb != null)
            {
                wasEverModified = inner != sb; // well..this will only be true in cases where the 2 objects point to different string builders
                inner           = sb;
            }
            else { Clear(); }
        }

        public void Clear()
        {
            // The flag is set when any text was there to clear, and keeps any earlier true.
            wasEverModified |= inner.Length > 0;
            Clear_Internal();
        }
        private void Clear_Internal() // no modification set
        {
            inner.Length = 0;
        }

        public void Append(string str)
        {
            // A null or empty string leaves the text and the flag as they were.
            wasEverModified |= !string.IsNullOrEmpty(str);
            inner.Append(str);
        }
        /// <summary>
        /// Appends of value types set the flag unconditionally.
        /// </summary>
        public void Append(short s)
        {
            wasEverModified = true;
            inner.Append(s);
        }
        public void Append(int i)
        {
            wasEverModified = true;
            inner.Append(i);
        }
        public void Append(long l)
        {
            wasEverModified = true;
            inner.Append(l);
        }
        public void Append(ushort us)
        {
            wasEverModified = true;
            inner.Append(us);
        }
        public void Append(uint ui)
        {
            wasEverModified = true;
            inner.Append(ui);
        }
        public void Append(ulong ul)
        {
            wasEverModified = true;
            inner.Append(ul);
        }
        public void Append(float f)
        {
            wasEverModified = true;
            inner.Append(f);
        }
        public void Append(double d)
        {
            wasEverModified = true;
            inner.Append(d);
        }
        public void Append(decimal d)
        {
            wasEverModified = true;
            inner.Append(d);
        }
        public void Append(bool b)
        {
            wasEverModified = true;
            inner.Append(b);
        }
        public void Append(Enum e)
        {
            wasEverModified = true;
            inner.Append(e);
        }
        public void Append(byte b)
        {
            wasEverModified = true;
            inner.Append(b);
        }
        public void Append(sbyte sb)
        {
            wasEverModified = true;
            inner.Append(sb);
        }
        public void Append(char c)
        {
            wasEverModified = true;
            inner.Append(c);
        }
        public void Append(char[] c)
        {
            // An empty or null array leaves the flag as it was; new char[0] adds nothing and does
            // not mark the string.
            wasEverModified |= c != null && c.Length > 0;
            inner.Append(c);
        }
        public void Append(object o)
        {
            // Any non-null object sets the flag, even one whose ToString is empty.
            wasEverModified |= o != null;
            inner.Append(o);
        }

        /// <summary>
        /// Each AppendAndReturn overload returns this same instance, so calls chain on one buffer
        /// without copies.
        /// </summary>
        public BishopString AppendAndReturn(string str)
        {
            Append(str);
            return this;
        }
        public BishopString AppendAndReturn(short s)
        {
            Append(s);
            return this;
        }
        public BishopString AppendAndReturn(int i)
        {
            Append(i);
            return this;
        }
        public BishopString AppendAndReturn(long l)
        {
            Append(l);
            return this;
        }
        public BishopString AppendAndReturn(ushort us)
        {
            Append(us);
            return this;
        }
        public BishopString AppendAndReturn(uint ui)
        {
            Append(ui);
            return this;
        }
        public BishopString AppendAndReturn(ulong ul)
        {
            Append(ul);
            return this;
        }
        public BishopString AppendAndReturn(float f)
        {
            Append(f);
            return this;
        }
        public BishopString AppendAndReturn(double d)
        {
            Append(d);
            return this;
        }
        public BishopString AppendAndReturn(decimal d)
        {
            Append(d);
            return this;
        }
        public BishopString AppendAndReturn(bool b)
        {
            Append(b);
            return this;
        }
        public BishopString AppendAndReturn(Enum e)
        {
            Append(e);
            return this;
        }
        public BishopString AppendAndReturn(byte b)
        {
            Append(b);
            return this;
        }
        public BishopString AppendAndReturn(sbyte sb)
        {
            Append(sb);
            return this;
        }
        public BishopString AppendAndReturn(char c)
        {
            Append(c);
            return this;
        }
        public BishopString AppendAndReturn(char[] c)
        {
            Append(c);
            return this;
        }
        public BishopString AppendAndReturn(object o)
        {
            Append(o);
            return this;
        }

        // ======================= OPERATORS =========================

        public static BishopString operator+(BishopString obj, string str)
        {
            // With a null left side, a new instance is built from the string, so its flag stays
            // false even though it holds text. Otherwise the left operand is appended to and
            // returned, so a + "x" changes a itself.
            return obj == null  ?  new BishopString(str)          : obj.AppendAndReturn(str);
        }
        public static BishopString operator+(BishopString obj, short s)
        {
            // For the other types, a null left side builds an empty instance and then appends, so
            // the result is marked modified, unlike the string case.
            return obj == null  ?  new BishopString().AppendAndReturn(s)          : obj.AppendAndReturn(s);
        }
        public static BishopString operator+(BishopString obj, int i)
        {
            return obj == null  ?  new BishopString().AppendAndReturn(i)          : obj.AppendAndReturn(i);
        }
        public static BishopString operator+(BishopString obj, long l)
        {
            return obj == null  ?  new BishopString().AppendAndReturn(l)          : obj.AppendAndReturn(l);
        }
        public static BishopString operator+(BishopString obj, ushort us)
        {
            return obj == null  ?  new BishopString().AppendAndReturn(us)          : obj.AppendAndReturn(us);
        }
        public static BishopString operator+(BishopString obj, uint ui)
        {
            return obj == null  ?  new BishopString().AppendAndReturn(ui)          : obj.AppendAndReturn(ui);
        }
        public static BishopString operator+(BishopString obj, ulong ul)
        {
            return obj == null  ?  new BishopString().AppendAndReturn(ul)          : obj.AppendAndReturn(ul);
        }
        public static BishopString operator+(BishopString obj, float f)
        {
            return obj == null  ?  new BishopString().AppendAndReturn(f)          : obj.AppendAndReturn(f);
        }
        public static BishopString operator+(BishopString obj, double d)
        {
            return obj == null  ?  new BishopString().AppendAndReturn(d)          : obj.AppendAndReturn(d);
        }
        public static BishopString operator+(BishopString obj, decimal d)
        {
            return obj == null  ?  new BishopString().AppendAndReturn(d)          : obj.AppendAndReturn(d);
        }
        public static BishopString operator+(BishopString obj, bool b)
        {
            return obj == null  ?  new BishopString().AppendAndReturn(b)          : obj.AppendAndReturn(b);
        }
        public static BishopString operator+(BishopString obj, Enum e)
        {
            return obj == null  ?  new BishopString().AppendAndReturn(e)          : obj.AppendAndReturn(e);
        }
        public static BishopString operator+(BishopString obj, byte b)
        {
            return obj == null  ?  new BishopString().AppendAndReturn(b)          : obj.AppendAndReturn(b);
        }
        public static BishopString operator+(BishopString obj, sbyte sb)
        {
            return obj == null  ?  new BishopString().AppendAndReturn(sb)          : obj.AppendAndReturn(sb);
        }
        public static BishopString operator+(BishopString obj, char c)
        {
            return obj == null  ?  new BishopString().AppendAndReturn(c)          : obj.AppendAndReturn(c);
        }
        public static BishopString operator+(BishopString obj, char[] c)
        {
            return obj == null  ?  new BishopString().AppendAndReturn(c)          : obj.AppendAndReturn(c);
        }
        public static BishopString operator+(BishopString obj, object o)
        {
            return obj == null  ?  new BishopString().AppendAndReturn(o)          : obj.AppendAndReturn(o);
        }

        // ======================= FUNCTIONS =========================

        public void TrimStart(params char[] characters)
        {
            // Leading characters found in the set are removed one at a time, and the flag is set
            // on each removal; "xxab" with {'x'} takes two removals and leaves "ab".
            while(inner.Length > 0)
            {
                // Each Remove(0,1) shifts the remaining text left, so trimming n characters moves
                // the rest n times.
                if(characters.Contains(inner[0])) { wasEverModified = true; inner.Remove(0,1); }
                else { break; }
            }
        }
        public void TrimEnd(params char[] characters)
        {
            // The loop walks back from the end, shortening Length by one for each matching
            // character, and stops at the first character not in the set; "ab--" with '-' becomes
            // "ab".
            for(int i = inner.Length-1; i >= 0; --i)
            {
                if(characters.Contains(inner[i])) { wasEverModified = true; --inner.Length; }
                else { break; }
            }
        }

        // ---------------------

        public BishopString Replace(string old, string val)
        {
            // The work is done on a fresh builder copied from the text, so this instance and its
            // flag are untouched; the result is a new instance whose flag starts false.
            return new BishopString(new StringBuilder(ToString()).Replace(old,val));
        }
        public void ReplaceInPlace(string old, string val)
        {
            // The flag is set before replacing, even if old never occurs.
            wasEverModified = true;
            inner           = ReplaceIntoStringBuilder(old,val);
        }
        public StringBuilder ReplaceIntoStringBuilder(string old, string val)
        {
            // StringBuilder.Replace edits inner itself and returns that same builder, so calling
            // this changes this instance without touching the flag.
            return inner.Replace(old,val);
        }

        public BishopString Replace(string old, string val, int index, int count)
        {
            // index and count bound the region searched, as in StringBuilder.Replace.
            return new BishopString(new StringBuilder(ToString()).Replace(old,val,index,count));
        }
        public void ReplaceInPlace(string old, string val, int index, int count)
        {
            wasEverModified = true;
            inner           = ReplaceIntoStringBuilder(old,val,index,count);
        }
        public StringBuilder ReplaceIntoStringBuilder(string old, string val, int index, int count)
        {
            return inner.Replace(old,val,index,count);
        }

        public BishopString Remove(int index, int count)
        {
            return new BishopString(new StringBuilder(ToString()).Remove(index,count));
        }
        public void RemoveInPlace(int index, int count)
        {
            // The flag is set even when count is 0.
            wasEverModified = true;
            inner           = RemoveIntoStringBuilder(index,count);
        }
        public StringBuilder RemoveIntoStringBuilder(int index, int count)
        {
            // Like ReplaceIntoStringBuilder, this edits inner directly and leaves the flag alone.
            return inner.Remove(index,count);
        }
 
        // -----------------------------
        // --- reference equals only ---

        public bool EqualsByRef(object other)
        {
            // Identity only: two instances with equal text are not equal here.
            return ReferenceEquals(this,other);
        }

        // -------------------------
        // --- value safe equals ---

        public bool Equals(BishopString other, StringComparison cmp)
        {
            // A null other becomes a null string, and this instance's ToString never returns null,
            // so a null argument gives false.
            string otherStr = other == null  ?  null  :  other.ToString();
            return Equals(otherStr,cmp);
        }
        public bool Equals(string other, StringComparison cmp)
        {
            return string.Equals(ToString(),other,cmp);
        }
        public bool Equals(object other, StringComparison cmp)
        {
            // Any object is compared by its ToString text, so a plain string or another
            // BishopString passed as object compares by content.
            string otherStr = other == null  ?  null  :  other.ToString();
            return Equals(otherStr,cmp);
        }

        public static bool operator ==(BishopString a, BishopString b)
        {
            return AreEqual_Internal(a,b);
        }
        public static bool operator !=(BishopString a, BishopString b)
        {
            return !AreEqual_Internal(a,b);
        }
        private static bool AreEqual_Internal(BishopString a, BishopString b)
        {
            // Two nulls are equal and a single null is not; otherwise the text is compared
            // ordinally, so == is case-sensitive.
            if(ReferenceEquals(a,null)) { return ReferenceEquals(b,null); }
            return a.Equals(b,StringComparison.Ordinal);
        }

        public static explicit operator string(BishopString obj)
        {
            // Null converts to null here, unlike the reverse cast.
            return obj == null ?  null : obj.ToString();
        }
        public static explicit operator BishopString(string content)
        {
            // A null string yields an empty instance rather than null, so null does not round-trip
            // through the two casts.
            return content == null  ?  new BishopString() : new BishopString(content);
        }

        // --------------------

        public override bool Equals(object obj)
        {
            // Ordinal text comparison, so Equals against a plain string with the same text also
            // returns true.
            return Equals(obj,StringComparison.Ordinal);
        }

        /// <summary>
        /// This uses the hash of the text, so equal strings hash the same. It is consistent
        /// with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            // Editing the text changes the hash, so an instance used as a dictionary key must not
            // be modified while it is stored.
            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            // A new string is built from the buffer on each call, so every comparison and hash
            // copies the whole text.
            return inner.ToString();
        }
    }
}
