/*
 * Checks that relay_cmd passes the command parameter to both its action and its predicate, treats
 * a missing predicate as always executable, and rejects a null action.
 */
using System;
using Xunit;

namespace fenrivo.tests
{
    public class relay_cmd_tests
    {
        [Fact]
        public void relay_cmd_runs_its_action_and_asks_its_predicate()
        {
            object ran = null;
            var cmd = new relay_cmd(param => ran = param, param => (int)param > 1);
            cmd.Execute(7);
            Assert.Equal(7, ran);
            Assert.True(cmd.CanExecute(2));
            Assert.False(cmd.CanExecute(1));
            Assert.True(new relay_cmd(param => { }).CanExecute(null));
            Assert.Throws<ArgumentNullException>(() => new relay_cmd(null));
        }
    }
}
