/*
 * Non-reentrant guard that issues increasing tokens; only the current holder's token releases it,
 * while ForceRelease clears it regardless.
 */
namespace MidaLix.Services
{
    public sealed class CycleGuard
    {
        private int _token;
        private int _holder;

        public bool IsHeld => _holder != 0;

        public bool TryEnter(out int token)
        {
            if (_holder != 0)
            {
                token = 0;
                return false;
            }
            _holder = token = ++_token;
            return true;
        }

        public void Exit(int token)
        {
            // A stale token from an earlier entry is ignored.
            if (_holder == token) _holder = 0;
        }

        public void ForceRelease()
        {
            _holder = 0;
        }
    }
}
