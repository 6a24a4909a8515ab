using System.IO;
using System.Linq;
using Example;
using RoR2;
using Shadow.RayRisk;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void PushThrowsBothEnemiesAwayAndDamagesThem()
        {
            var host = World.Fresh();
            var a = host.SpawnEnemy("Lemurian", new Vector3(5, 0, 0));
            var b = host.SpawnEnemy("Lemurian", new Vector3(-5, 0, 3));
            var rey = host.SpawnRey(new System.Collections.Generic.Dictionary<string, string> { ["secondary"] = "Skill1" }, Vector3.zero);
            host.Press("secondary");
            foreach (var enemy in new[] { a, b })
            {
                Assert.True(enemy.healthComponent.health < enemy.healthComponent.fullHealth);
                Assert.True(Vector3.Dot(enemy.characterMotor.velocity, enemy.transform.position - rey.transform.position) > 0f);
            }
            Assert.Empty(Engine.Errors);
        }
    }
}
