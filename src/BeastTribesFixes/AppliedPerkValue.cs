namespace BeastTribesFixesMod
{
    /// <summary>One game value that a perk overwrites: remembers the game's own value so Restore puts it back exactly.</summary>
    internal sealed class AppliedPerkValue
    {
        private bool _applied;
        private float _original;
        private float _written;

        internal void Apply(ref float field, float value)
        {
            // The game's own value: on the first apply, after a restore, or when the game changed it since our write.
            if (!_applied || field != _written)
                _original = field;
            _applied = true;
            field = value;
            _written = value;
        }

        internal void Restore(ref float field)
        {
            if (!_applied)
                return;
            _applied = false;
            if (field == _written)
                field = _original;
        }
    }
}
