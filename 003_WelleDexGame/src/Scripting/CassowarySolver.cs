/*
 * Parses script constraint text into linear expressions and solves them with an incremental
 * simplex tableau. Constrain turns text into a Constraint, CreateRow builds its row, and Add
 * either pivots the row in on a chosen subject or runs an artificial-variable phase; Optimize then
 * lowers the weighted error objective. Suggest adds one weighted equality per variable as an edit,
 * shifts the affected row constants by the change in value, and DualOptimize restores non-negative
 * constants. The rows, objective, infeasible list, variable map and edit map persist across calls
 * until Reset, and Value reads a variable's basic row constant.
 */
using System.Globalization;
using System.Text;

namespace WelleDex.Game.Scripting;

// An incremental Cassowary linear constraint solver. Scripts state linear
// constraints over named variables. Each constraint is either required or
// weighted with a strength. Suggestions pull a variable toward a value.
public sealed class CassowarySolver
{
    /// <summary>
    /// Constrain accepts strengths from Weak up to and including Required, and Suggest accepts them
    /// only below Required. CreateRow gives error symbols and objective weight only to strengths
    /// below Required.
    /// </summary>
    public const double Required = 1.001001e9;
    public const double Strong = 1e6;
    public const double Medium = 1000;
    public const double Weak = 1;

    /// <summary>
    /// NearZero uses this tolerance to drop tableau cells. It is also used to compare suggestion
    /// strengths and to check constant-only constraints in ParseConstraint.
    /// </summary>
    const double Epsilon = 1e-8;

    public enum Relation { LessOrEqual, Equal, GreaterOrEqual }

    // ----- engine machinery ------------------------------------------------

    // -- Symbols are the basic unit of the tableau
    enum Kind
    {
        Invalid, // no symbol
        External, // a named variable
        Slack, // slack of an inequality
        Error, // weighted error of a non-required constraint
        Dummy, // marker of a required equality
    }
    /// <summary>
    /// Id comes from one static counter shared by every solver instance. Symbol does not override
    /// Equals, so dictionaries key on the instance. ToString shows an external's name; for other
    /// kinds it shows the kind's first letter plus the id, so a Slack with id 7 prints as "S7".
    /// </summary>
    sealed class Symbol(Kind kind, string name = "")
    {
        static long _next;
        public readonly long Id = Interlocked.Increment(ref _next);
        public readonly Kind Kind = kind;
        public readonly string Name = name;
        public override string ToString() =>
            Kind == Kind.External ? Name : $"{Kind.ToString()[0]}{Id}";
    }

    // -- and rows the constraint machinery
    sealed class Row(double constant = 0)
    {
        /// <summary>
        /// A row keyed by basic symbol b means b = Constant + Σ coefficient·symbol over Cells.
        /// Nonbasic symbols sit at zero, so Constant is b's current value.
        /// </summary>
        public double Constant = constant;
        public readonly Dictionary<Symbol, double> Cells = [];
        public Row Clone()
        {
            Row r = new(Constant);
            foreach ((Symbol s, double c) in Cells)
                r.Cells[s] = c;
            return r;
        }

        public double Add(double v) => Constant += v;

        /// <summary>
        /// Coefficients that cancel to within Epsilon are removed, so a cell of 2 plus an insert of
        /// -2 deletes the symbol. Rows therefore hold no zero cells.
        /// </summary>
        public void Insert(Symbol s, double coefficient = 1)
        {
            double v = Cells.GetValueOrDefault(s) + coefficient;
            if (NearZero(v)) Cells.Remove(s);
            else Cells[s] = v;
        }

        /// <summary>
        /// Adds another row scaled by coefficient, constant included. This is how a basic symbol is
        /// replaced by its expression.
        /// </summary>
        public void Insert(Row other, double coefficient = 1)
        {
            Constant += other.Constant * coefficient;
            foreach ((Symbol s, double c) in other.Cells)
                Insert(s, c * coefficient);
        }

        public void Remove(Symbol s) => Cells.Remove(s);

        public void ReverseSign()
        {
            Constant = -Constant;
            foreach (Symbol k in Cells.Keys.ToList())
                Cells[k] = -Cells[k];
        }

        // rewrite as s = (rest of row); s was a basic variable of this row
        public void SolveFor(Symbol s)
        {
            // The row is read as 0 = Constant + Σ cells, and it is divided through by -coefficient
            // of s. For example, 0 = 4 + 2s − x gives c = −0.5 and s = −2 + 0.5x. The indexer
            // requires s to be present in Cells.
            double c = -1 / Cells[s];
            Cells.Remove(s);
            Constant *= c;
            foreach (Symbol k in Cells.Keys.ToList())
                Cells[k] *= c;
        }

        // rewrite as rhs = (rest of row); lhs and rhs are both needed
        public void SolveFor(Symbol lhs, Symbol rhs)
        {
            // The row currently reads lhs = rest. Inserting lhs with −1 turns it into 0 = rest −
            // lhs, and solving that for rhs makes rhs the new basic symbol. This is the pivot step
            // used by Optimize, DualOptimize and removal.
            Insert(lhs, -1);
            SolveFor(rhs);
        }

        public double CoefficientFor(Symbol s) => Cells.GetValueOrDefault(s);
        /// <summary>
        /// Does nothing when s is absent. Otherwise it replaces s by row's expression, scaled by
        /// s's coefficient here.
        /// </summary>
        public void Substitute(Symbol s, Row row)
        {
            if (!Cells.TryGetValue(s, out double c)) return;
            Cells.Remove(s);
            Insert(row, c);
        }
    }

    static bool NearZero(double v) => Math.Abs(v) < Epsilon;

    // -- and a parsed linear constraint: expression (relation) 0, with its
    // strength and source text.
    sealed class Constraint
    {
        /// <summary>
        /// Holds left − right from the parsed text, so the relation is always against zero. The
        /// Constraint instance itself is the key in _constraints and in EditInfo.
        /// </summary>
        public required Expression Expression;
        public required Relation Op;
        public required double Strength;
        public required string Text;

    }

    /// <summary>
    /// Terms maps variable names to coefficients. Plus can leave coefficients near zero in it;
    /// IsConstant ignores those and CreateRow skips them.
    /// </summary>
    public sealed class Expression
    {
        public readonly Dictionary<string, double> Terms = [];
        public double Constant;

        public static Expression Of(double c) => new() { Constant = c };

        public static Expression Var(string name)
        {
            Expression e = new();
            e.Terms[name] = 1;
            return e;
        }

        public bool IsConstant => Terms.Values.All(NearZero);

        public Expression Scale(double k)
        {
            Expression e = new() { Constant = Constant * k };
            foreach ((string n, double c) in Terms)
                e.Terms[n] = c * k;
            return e;
        }

        public Expression Plus(Expression o, double sign = 1)
        {
            // Returns a new expression and leaves both inputs unchanged. With sign −1 it
            // subtracts, so (x + 4) Plus (y + 2, −1) gives x − y + 2.
            Expression e = new() { Constant = Constant + sign * o.Constant };
            foreach ((string n, double c) in Terms)
                e.Terms[n] = c;
            foreach ((string n, double c) in o.Terms)
                e.Terms[n] = e.Terms.GetValueOrDefault(n) + sign * c;
            return e;
        }
    }

    // Private constraint tag.
    // Enough information to recover the constraint (or edit) from the internal
    // tableau. The tag stores the solver-maintained marker and error symbols
    // which identify the constraint row.
    sealed class Tag
    {
        /// <summary>
        /// Both fields start as throwaway Invalid symbols, and CreateRow replaces them by relation
        /// and strength. Marker is the slack for inequalities, the plus error for weighted
        /// equalities, and the dummy for required equalities. Other is the error symbol of a
        /// weighted inequality or the minus error of a weighted equality; otherwise it stays
        /// Invalid.
        /// </summary>
        public Symbol Marker = new(Kind.Invalid);
        public Symbol Other = new(Kind.Invalid);
    }

    // Edit info for a suggested variable.

    sealed class EditInfo
    {
        public required Tag Tag;
        public required Constraint Constraint;
        /// <summary>
        /// The last value suggested, starting at 0 to match the edit constraint "name == 0".
        /// Suggest shifts rows by the difference from this value.
        /// </summary>
        public double Constant;
    }

    // ----- solver state ----------------------------------------------------

    readonly Dictionary<Constraint, Tag> _constraints = [];
    /// <summary>
    /// Keyed by the basic symbol of each row; a symbol that is a key here appears in no other row's
    /// cells.
    /// </summary>
    readonly Dictionary<Symbol, Row> _rows = [];
    /// <summary>
    /// Maps each variable name to its single External symbol, created on first use by VarSymbol.
    /// </summary>
    readonly Dictionary<string, Symbol> _vars = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds at most one edit per variable name, replaced when Suggest is called with a different
    /// strength.
    /// </summary>
    readonly Dictionary<string, EditInfo> _edits = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds basic symbols whose constant went negative, and may contain duplicates. DualOptimize
    /// pops them and skips any that are no longer basic or no longer negative.
    /// </summary>
    readonly List<Symbol> _infeasible = [];
    /// <summary>
    /// Holds the weighted sum of error symbols that Optimize minimises; its cells are kept free of
    /// basic symbols by Substitute.
    /// </summary>
    Row _objective = new();

    /// <summary>
    /// Non-null only while AddWithArtificialVariable runs, so that pivots inside Substitute keep
    /// this second objective in step.
    /// </summary>
    Row? _artificial;

    // forget every constraint, variable and suggestion — fresh script state
    public void Reset()
    {
        _constraints.Clear();
        _rows.Clear();
        _vars.Clear();
        _edits.Clear();
        _infeasible.Clear();
        _objective = new Row();
        _artificial = null;
    }

    /// <summary>
    /// Names stay listed until Reset, even when the constraint that introduced them was rejected or
    /// removed.
    /// </summary>
    public IEnumerable<string> Variables => _vars.Keys;

    // current value of a variable; every variable is an unknown that sits at
    // its external row constant (0 until some constraint pins it)
    public double Value(string name) =>
        _vars.TryGetValue(name, out Symbol? v) &&
        _rows.TryGetValue(v, out Row? r) ? r.Constant : 0;

    // state a linear constraint over variables and numbers
    // ("x + 4 <= y + itemWidth"); a strength below Required weights it as a
    // preference the solver tries to keep and is allowed to break to stay
    // satisfiable, Required must hold. "" on success.
    public string Constrain(string text, double strength)
    {
        if (strength is < Weak or > Required)
            return "invalid strength " +
                strength.ToString(CultureInfo.InvariantCulture);
        Constraint c;
        try { c = ParseConstraint(text, strength); }
        catch (FormatException e) { return e.Message; }
        // Parse errors, including constant-only constraints that are false, come back as messages,
        // and the tableau is not touched in that case.
        return Add(c);
    }

    // create + add a tag to a row (cassowary addConstraint)
    string Add(Constraint c)
    {
        Tag tag = new();

        Row row = CreateRow(c, tag);
        // CreateRow has already substituted basic symbols and made the constant non-negative, so
        // the chosen subject can become basic without breaking feasibility.
        Symbol subject = ChooseSubject(row, tag);

        // The row holds only dummy markers, for example when a required x == 5 already holds and x
        // == 6 is added. Substituting x = 5 − d1 leaves 1 + d1 − d2, which has no usable subject.
        // A nonzero constant then means the constraint contradicts the others; a zero constant
        // means it is redundant, and its dummy becomes basic.
        if (subject.Kind == Kind.Invalid && AllDummies(row))
        {
            if (!NearZero(row.Constant))
            {
                // Undoes the objective weights that CreateRow inserted for this constraint's error
                // symbols.
                RollBack(c, tag);
                return "unsatisfiable constraint: " + c.Text;
            }
            subject = tag.Marker;
        }

        if (subject.Kind == Kind.Invalid)
        {
            // No symbol can absorb the row, so the two-phase path decides whether it can hold at
            // all.
            if (!AddWithArtificialVariable(row))
            {
                RollBack(c, tag);
                return "unsatisfiable constraint: " + c.Text;
            }
        }
        else
        {
            // Substitute runs before the row is stored, so the new row does not rewrite itself and
            // every other row loses the subject.
            row.SolveFor(subject);
            Substitute(subject, row);
            _rows[subject] = row;
        }

        // The constraint is recorded before Optimize, so if Optimize throws, the error message is
        // returned with the constraint still in _constraints.
        _constraints[c] = tag;

        try { Optimize(_objective); }
        catch (InvalidOperationException e) { return e.Message; }
        return "";
    }

    void RollBack(Constraint c, Tag tag)
    {
        // Only error symbols carry objective weight, so slack and dummy markers need no cleanup
        // here.
        if (tag.Marker.Kind == Kind.Error) _objective.Remove(tag.Marker);
        if (tag.Other.Kind == Kind.Error) _objective.Remove(tag.Other);
    }

    // add (or retarget) a suggestion: a non-required pull toward a value,
    // bounded by the constraints. The suggestion is an equality on the
    // variable at the given strength, added like any constraint, whose
    // constant is then moved to the value. Suggesting an existing variable at
    // a different strength re-adds it at the new strength; suggesting several
    // variables composes — the weighted objective resolves the conflicts.
    public string Suggest(string name, double value, double strength)
    {
        if (strength is < Weak or >= Required)
            return "suggested values cannot be required";

        // A strength change removes the old edit constraint, so the block below re-adds it at the
        // new weight.
        if (_edits.TryGetValue(name, out EditInfo? prev) &&
            Math.Abs(prev.Constraint.Strength - strength) > Epsilon)
        {
            RemoveConstraint(prev.Constraint);
            _edits.Remove(name);
        }

        // The edit is a weighted equality "name == 0". Its plus and minus error symbols let the
        // objective pull the variable toward the suggested value.
        if (!_edits.TryGetValue(name, out EditInfo? info))
        {
            Constraint c = new()
            {
                Expression = Expression.Var(name),
                Op = Relation.Equal,
                Strength = strength,
                Text = name + " == (edit)",
            };
            string err = Add(c);
            if (err.Length > 0) return err;
            info = new EditInfo { Tag = _constraints[c], Constraint = c };
            _edits[name] = info;
        }

        // If the previous suggestion was 10 and the new one is 25, then delta is 15. Only this
        // difference is pushed into the tableau.
        double delta = value - info.Constant;
        info.Constant = value;

        // There are three cases: the plus error is basic and its constant moves by −delta; the
        // minus error is basic and moves by +delta; or neither is basic, and every row containing
        // the plus error moves by delta times its coefficient. Non-external rows that turn
        // negative are queued for DualOptimize.
        if (_rows.TryGetValue(info.Tag.Marker, out Row? row))
        {
            if (row.Add(-delta) < 0)
                _infeasible.Add(info.Tag.Marker);
        }
        else if (_rows.TryGetValue(info.Tag.Other, out row))
        {
            if (row.Add(delta) < 0)
                _infeasible.Add(info.Tag.Other);
        }
        else
        {
            foreach ((Symbol s, Row r) in _rows)
            {
                double c = r.CoefficientFor(info.Tag.Marker);
                if (c != 0 &&
                    r.Add(delta * c) < 0 &&
                    s.Kind != Kind.External)
                    _infeasible.Add(s);
            }
        }

        // Pivots rows from the infeasible queue back to non-negative constants while keeping the
        // objective optimal.
        try { DualOptimize(); }
        catch (InvalidOperationException e) { return e.Message; }
        return "";
    }

    void RemoveConstraint(Constraint c)
    {
        // A constraint that is not recorded is ignored.
        if (!_constraints.Remove(c, out Tag? tag)) return;

        // Takes the constraint's error weights out of the objective before its marker is removed
        // from the tableau.
        RemoveMarkerEffects(tag.Marker, c.Strength);
        RemoveMarkerEffects(tag.Other, c.Strength);

        // If the marker is basic, dropping its row removes the constraint. Otherwise a row is
        // chosen, pivoted so the marker becomes its subject, substituted into every other row, and
        // then discarded.
        if (!_rows.Remove(tag.Marker))
        {
            Symbol? leaving = MarkerLeavingRow(tag.Marker) ??
                              throw new InvalidOperationException("failed to find leaving row");
            Row r = _rows[leaving];
            _rows.Remove(leaving);
            r.SolveFor(leaving, tag.Marker);
            Substitute(tag.Marker, r);
        }
        // Removing a constraint can make a lower objective reachable, so the objective is
        // optimised again.
        Optimize(_objective);
    }

    void RemoveMarkerEffects(Symbol marker, double strength)
    {
        // If the error symbol is basic, its row was substituted into the objective, so the row is
        // subtracted scaled by strength. Otherwise only the symbol's own cell is subtracted.
        if (marker.Kind != Kind.Error) return;
        if (_rows.TryGetValue(marker, out Row? row))
            _objective.Insert(row, -strength);
        else
            _objective.Insert(marker, -strength);
    }

    Symbol? MarkerLeavingRow(Symbol marker)
    {
        // Prefers, among restricted rows with a negative marker coefficient, the one with the
        // smallest −constant/c. Next comes the smallest constant/c among positive coefficients,
        // and last the most recently seen external row. It returns null when no row mentions the
        // marker.
        double min1 = double.MaxValue, min2 = double.MaxValue;
        Symbol? first = null, second = null, third = null;
        foreach ((Symbol s, Row row) in _rows)
        {
            double c = row.CoefficientFor(marker);
            if (c == 0) continue;
            if (s.Kind == Kind.External)
            {
                third = s;
            }
            else if (c < 0)
            {
                double r = -row.Constant / c;
                if (r < min1)
                {
                    min1 = r;
                    first = s;
                }
            }
            else
            {
                double r = row.Constant / c;
                if (r < min2)
                {
                    min2 = r;
                    second = s;
                }
            }
        }
        return first ?? second ?? third;
    }

    Symbol VarSymbol(string name)
    {
        if (!_vars.TryGetValue(name, out Symbol? s))
            _vars[name] = s = new Symbol(Kind.External, name);
        return s;
    }

    // convert a constraint into its row: substitute basic variables by their
    // rows, bend it to >= 0, add slack markers and the objective weight for a
    // weighted relation
    Row CreateRow(Constraint c, Tag tag)
    {
        Row row = new(c.Expression.Constant);

        foreach ((string name, double coeff) in c.Expression.Terms)
        {
            if (NearZero(coeff)) continue;
            Symbol sym = VarSymbol(name);
            // Basic variables are replaced by their rows, so the new row holds only nonbasic
            // symbols.
            if (_rows.TryGetValue(sym, out Row? other))
                row.Insert(other, coeff);
            else
                row.Insert(sym, coeff);
        }

        switch (c.Op)
        {
            case Relation.LessOrEqual:
            case Relation.GreaterOrEqual:
                {
                    // expr <= 0 becomes expr + slack = 0, and expr >= 0 becomes expr − slack = 0,
                    // with slack non-negative in both.
                    double coeff = c.Op == Relation.LessOrEqual ? 1 : -1;
                    Symbol slack = new(Kind.Slack, "");
                    tag.Marker = slack;
                    row.Insert(slack, coeff);
                    // A weighted inequality gets an error symbol of opposite sign that can absorb
                    // a violation. Its cost in the objective is strength times the error.
                    if (c.Strength < Required)
                    {
                        Symbol error = new(Kind.Error, "");
                        tag.Other = error;
                        row.Insert(error, -coeff);
                        _objective.Insert(error, c.Strength);
                    }
                    break;
                }
            case Relation.Equal:
                {
                    if (c.Strength < Required)
                    {
                        // A weighted equality gets one error for each direction, both costed at
                        // the strength, so a deviation either way raises the objective.
                        Symbol errplus = new(Kind.Error, "");
                        Symbol errminus = new(Kind.Error, "");
                        tag.Marker = errplus;
                        tag.Other = errminus;
                        row.Insert(errplus, -1);
                        row.Insert(errminus, 1);
                        _objective.Insert(errplus, c.Strength);
                        _objective.Insert(errminus, c.Strength);
                    }
                    else
                    {
                        // A required equality gets a dummy marker. Optimize and DualOptimize never
                        // pivot on dummies, so the equality cannot be relaxed.
                        Symbol dummy = new(Kind.Dummy, "");
                        tag.Marker = dummy;
                        row.Insert(dummy, 1);
                    }
                    break;
                }
        }

        // Flips the whole row so its constant is non-negative, which keeps the tableau feasible
        // once the row's subject becomes basic.
        if (row.Constant < 0) row.ReverseSign();
        return row;
    }

    // pick the subject (entering variable) of a freshly oriented row
    static Symbol ChooseSubject(Row row, Tag tag)
    {
        // An external symbol is preferred because it is unrestricted. Failing that, a slack or
        // error marker with a negative coefficient is used; a dummy is never chosen here, and Add
        // handles that case.
        foreach (Symbol s in row.Cells.Keys)
            if (s.Kind == Kind.External) return s;
        if (tag.Marker.Kind is Kind.Slack or Kind.Error &&
            row.CoefficientFor(tag.Marker) < 0)
            return tag.Marker;
        if (tag.Other.Kind is Kind.Slack or Kind.Error &&
            row.CoefficientFor(tag.Other) < 0)
            return tag.Other;
        return new Symbol(Kind.Invalid);
    }

    static bool AllDummies(Row row) => row.Cells.Keys.All(s => s.Kind == Kind.Dummy);

    // a row no existing variable can absorb: solve it on a temporary
    // artificial variable and drive the artificial back out (two-phase)
    bool AddWithArtificialVariable(Row row)
    {
        // The artificial symbol is made basic with a copy of the row. A second copy serves as the
        // objective, whose minimum is zero exactly when the row can be satisfied.
        Symbol art = new(Kind.Slack, "");
        _rows[art] = row.Clone();

        _artificial = row.Clone();
        Optimize(_artificial);
        bool success = NearZero(_artificial.Constant);
        _artificial = null;

        // If the artificial is still basic, an empty row ends the phase. Otherwise the artificial
        // is pivoted out on the first slack or error symbol, and the row fails when none exists.
        if (_rows.Remove(art, out Row? z))
        {
            if (z.Cells.Count == 0) return success;
            Symbol? entering = z.Cells.Keys
                .FirstOrDefault(s => s.Kind is Kind.Slack or Kind.Error);
            if (entering == null) return false;
            z.SolveFor(art, entering);
            Substitute(entering, z);
            _rows[entering] = z;
        }

        // Clears any remaining artificial cells so that no later pivot can pick the artificial
        // symbol.
        foreach (Row rr in _rows.Values)
            rr.Remove(art);
        _objective.Remove(art);
        return success;
    }

    // a pivot changed: put the solved variable's value into every row that
    // mentions it, and remember rows whose constant went negative
    void Substitute(Symbol s, Row row)
    {
        foreach ((Symbol key, Row r) in _rows)
        {
            r.Substitute(s, row);
            // External variables may be negative, so only restricted rows are queued as
            // infeasible.
            if (key.Kind != Kind.External && r.Constant < 0)
                _infeasible.Add(key);
        }
        _objective.Substitute(s, row);
        _artificial?.Substitute(s, row);
    }

    // cassowary optimize: repeatedly pivot on a negative-coefficient
    // objective symbol to lower the objective
    void Optimize(Row objective)
    {
        // The loop stops silently after 10000 pivots, in which case the tableau is left as it is.
        for (int iter = 0; iter < 10000; iter++)
        {
            Symbol? entering = null;
            foreach ((Symbol s, double c) in objective.Cells)
                if (s.Kind != Kind.Dummy && c < 0) { entering = s; break; }
            if (entering == null) return; // optimal

            Symbol? exiting = null;
            double ratio = double.MaxValue;
            foreach ((Symbol s, Row row) in _rows)
            {
                // The ratio test uses only restricted rows with a negative coefficient. For a row
                // with constant 6 and coefficient −2, r = 3, and the smallest r leaves so no
                // constant goes negative.
                if (s.Kind == Kind.External) continue;
                double c = row.CoefficientFor(entering);
                if (c >= 0) continue;
                double r = -row.Constant / c;
                if (r < ratio) { ratio = r; exiting = s; }
            }
            // No row limits the entering symbol, so the objective could fall without bound.
            if (exiting == null) throw new InvalidOperationException("the objective is unbounded");

            Row selected = _rows[exiting];
            _rows.Remove(exiting);
            selected.SolveFor(exiting, entering);
            Substitute(entering, selected);
            _rows[entering] = selected;
        }
    }

    // cassowary dual optimize: restore feasibility after an edit pushed a
    // basic variable negative
    void DualOptimize()
    {
        while (_infeasible.Count > 0)
        {
            Symbol exiting = _infeasible[^1];
            _infeasible.RemoveAt(_infeasible.Count - 1);

            // Stale queue entries, either no longer basic or already repaired by an earlier pivot,
            // are skipped.
            if (!_rows.TryGetValue(exiting, out Row? row) || row.Constant >= 0)
                continue;

            Symbol? entering = null;
            double ratio = double.MaxValue;
            // The entering symbol is picked from positive coefficients by the smallest
            // objective-coefficient-to-row-coefficient ratio. This keeps the objective optimal
            // while the row's constant becomes non-negative.
            foreach ((Symbol s, double rc) in row.Cells)
            {
                if (rc <= 0 || s.Kind == Kind.Dummy) continue;
                double r = _objective.CoefficientFor(s) / rc;
                if (r < ratio) { ratio = r; entering = s; }
            }
            if (entering == null) throw new InvalidOperationException("dual optimize failed");

            _rows.Remove(exiting);
            row.SolveFor(exiting, entering);
            Substitute(entering, row);
            _rows[entering] = row;
        }
    }

    // ----- debug dump ------------------------------------------------------

    static string ctr(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Dumps the objective, each basic row, the recorded constraints and the variable values sorted
    /// by name. Numbers show up to four decimals with invariant formatting.
    /// </summary>
    public string Debug()
    {
        StringBuilder sb = new();
        sb.Append("Objective\n---------\n").Append(ctr(_objective.Constant));
        foreach ((Symbol s, double c) in _objective.Cells)
            sb.Append(" + ").Append(ctr(c)).Append(" * ").Append(s);

        sb.Append("\n\nTableau\n-------\n");
        foreach ((Symbol s, Row row) in _rows)
        {
            sb.Append(s).Append(" | ").Append(ctr(row.Constant));
            foreach ((Symbol cs, double c) in row.Cells)
                sb.Append(" + ").Append(ctr(c)).Append(" * ").Append(cs);
            sb.Append('\n');
        }

        sb.Append("\nConstraints\n-----------\n");
        foreach (Constraint c in _constraints.Keys)
            sb.Append(c.Text).Append(" | strength ").Append(ctr(c.Strength)).Append('\n');

        sb.Append("\nVariables\n---------\n");
        foreach (string n in _vars.Keys.OrderBy(n => n, StringComparer.Ordinal))
            sb.Append(n).Append(" = ").Append(ctr(Value(n))).Append('\n');

        return sb.ToString();
    }

    // ----- tiny parser: expr op expr, linear constraints only ---------------

    static Constraint ParseConstraint(string text, double strength)
    {
        Parser p = new(text);
        Expression left = p.ParseExpression();
        Relation rel;
        if (p.Accept("<=")) rel = Relation.LessOrEqual;
        else if (p.Accept(">=")) rel = Relation.GreaterOrEqual;
        else if (p.Accept("==")) rel = Relation.Equal;
        else throw new FormatException(
            $"expected <=, >= or == at position {p.Position} in '{text}'");
        Expression right = p.ParseExpression();
        p.SkipSpace();
        if (!p.AtEnd)
            throw new FormatException(
                $"unexpected '{text[p.Position..]}' in '{text}'");

        // Moves everything to the left side, so "x + 4 <= y" becomes x − y + 4 <= 0 in the stored
        // constraint.
        Expression diff = left.Plus(right, -1);
        // A constraint with no variables is checked immediately: "3 <= 2" leaves diff 1 and is
        // rejected, while a true one such as "1 <= 2" continues to be added.
        if (diff.IsConstant)
        {
            bool ok = rel switch
            {
                Relation.LessOrEqual => diff.Constant <= Epsilon,
                Relation.GreaterOrEqual => diff.Constant >= -Epsilon,
                _ => NearZero(diff.Constant),
            };
            if (!ok)
                throw new FormatException(
                    $"constraint is always false: '{text}'");
        }

        return new Constraint
        {
            Expression = diff,
            Op = rel,
            Strength = strength,
            Text = text.Trim(),
        };
    }

    // sum := term (('+' | '-') term)*
    // term := factor (('*' | '/') factor)*
    // factor := ('-' | '+') factor | number | identifier | '(' sum ')'
    // at most one factor of a product may contain a variable (linearity)
    sealed class Parser(string s)
    {
        readonly string _s = s;
        int _i;

        public int Position => _i;
        public bool AtEnd => _i >= _s.Length;
        public void SkipSpace() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }
        public bool Accept(string token)
        {
            SkipSpace();
            // Compares the token against the text at the cursor with ordinal rules. It consumes
            // the token only on a match, after skipping whitespace.
            if (string.CompareOrdinal(_s, _i, token, 0, token.Length) != 0) return false;
            _i += token.Length;
            return true;
        }

        // does the next token start a relational operator? (keeps the * and /
        // loop from swallowing the relation sign after `2 * idx` style terms)
        bool PeekRelation()
        {
            SkipSpace();
            return _i + 1 < _s.Length &&
                (_s[_i] is '<' or '=' or '>') && _s[_i + 1] == '=';
        }

        public Expression ParseExpression()
        {
            Expression e = ParseTerm();
            while (true)
            {
                if (PeekRelation()) return e;
                if (Accept("+")) e = e.Plus(ParseTerm(), 1);
                else if (Accept("-")) e = e.Plus(ParseTerm(), -1);
                else return e;
            }
        }

        Expression ParseTerm()
        {
            Expression e = ParseFactor();
            while (true)
            {
                if (Accept("*"))
                {
                    Expression r = ParseFactor();
                    // At least one operand must be constant, so both "2 * w" and "w * 2" scale w
                    // by 2.
                    if (r.IsConstant) e = e.Scale(r.Constant);
                    else if (e.IsConstant) e = r.Scale(e.Constant);
                    else throw new FormatException(
                        "cannot multiply two variable expressions (non-linear)");
                }
                else if (Accept("/"))
                {
                    Expression r = ParseFactor();
                    if (!r.IsConstant)
                        throw new FormatException(
                            "cannot divide by a variable expression (non-linear)");
                    if (NearZero(r.Constant))
                        throw new FormatException("division by zero");
                    e = e.Scale(1 / r.Constant);
                }
                else return e;
            }
        }

        Expression ParseFactor()
        {
            SkipSpace();
            // Unary signs recurse, so "--x" parses as x.
            if (Accept("-")) return ParseFactor().Scale(-1);
            if (Accept("+")) return ParseFactor();
            if (Accept("("))
            {
                Expression e = ParseExpression();
                if (!Accept(")"))
                    throw new FormatException($"expected ')' at position {_i}");
                return e;
            }
            SkipSpace();
            int start = _i;
            // A number is a run of digits and dots with an optional exponent and an optional f or
            // F suffix, which is dropped. Malformed runs such as "1.2.3" fail TryParse and are
            // reported as a bad number.
            if (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.'))
            {
                while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.')) _i++;
                if (_i < _s.Length && _s[_i] is 'e' or 'E')
                {
                    _i++;
                    if (_i < _s.Length && _s[_i] is '+' or '-') _i++;
                    while (_i < _s.Length && char.IsDigit(_s[_i])) _i++;
                }
                if (_i < _s.Length && _s[_i] is 'f' or 'F') _i++;
                string num = _s[start.._i].TrimEnd('f', 'F');
                if (!double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    throw new FormatException("bad number '" + num + "'");
                return Expression.Of(d);
            }
            if (_i < _s.Length && (char.IsLetter(_s[_i]) || _s[_i] == '_'))
            {
                // Identifiers may contain dots and colons, so "item.width" is one variable name.
                while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] is '_' or '.' or ':'))
                    _i++;
                return Expression.Var(_s[start.._i]);
            }
            throw new FormatException(_i < _s.Length
                ? $"unexpected '{_s[_i]}' at position {_i}"
                : "unexpected end of constraint");
        }
    }
}
