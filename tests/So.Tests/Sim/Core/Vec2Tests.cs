using So.Sim;

namespace So.Tests.Sim;

public class Vec2Tests
{
    [Fact]
    public void OneFlightTickOfDragThrustCapAndMove()
    {
        const double dt = 1.0 / 30.0;
        var position = new Vec2(100, -50);
        var velocity = new Vec2(30, 40);                 // speed 50
        velocity -= velocity * 0.1;                       // drag: 10 % off
        Assert.Equal(new Vec2(27, 36), velocity);
        velocity += new Vec2(0, 1) * (300 * dt);          // thrust along the nose
        Assert.Equal(27, velocity.X, 12);
        Assert.Equal(46, velocity.Y, 12);
        double cap = 40;
        velocity *= cap / velocity.Length;                // speed cap keeps the direction
        Assert.Equal(cap, velocity.Length, 12);
        Assert.Equal(27.0 / 46.0, velocity.X / velocity.Y, 12);
        var moved = position + velocity * dt;
        Assert.Equal(cap * dt, (moved - position).Length, 12);
        Assert.Equal(Vec2.Zero, velocity - velocity);
    }
}
